/*
 * Runs the built program end to end as a child process and checks what it leaves behind: console
 * text, files in the FTP and copy folders, the log and decoded mail. Kopia gives each test its own
 * folder tree, creates SQLite databases through a Python helper, merges the default ini with the
 * test's overrides and starts the program. The PelnaKopia fixture runs one full backup, and
 * several tests read its results. Other tests call Kopia with their own names so folders don't
 * overlap. The helper script, test.bak and the mail spool are shared by every test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace SQLBackup.Testy
{
    /// <summary>
    /// Runs BackEnd.exe as users run it (mono, MONO_IOMAP=all) against the servers started by
    /// stubs/start, each test with its own settings, folders and databases.
    /// </summary>
    public class Testy : IClassFixture<Testy.PelnaKopia>
    {
        /// <summary>
        /// Date part expected in every output name, as in testlista1_&lt;yyyy-MM-dd&gt;.zip.
        /// </summary>
        static readonly string Dzis = DateTime.Today.ToString("yyyy-MM-dd");
        /// <summary>
        /// Nothing clears this spool, so Maile also returns messages from earlier tests and runs.
        /// </summary>
        const string Poczta = "/tmp/backend/poczta/new";
        static readonly string Program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackEnd.exe");
        /// <summary>
        /// Prints every nazwa in table towary of the SQLite file given as argument; a copy of
        /// database n should print [('n',)].
        /// </summary>
        const string Bak = "import sqlite3,sys\nprint(sqlite3.connect(sys.argv[1]).execute('select nazwa from towary').fetchall())";

        static string Uruchom(string plik, params string[] argumenty)
        {
            // Arguments are joined with spaces and not quoted, so an argument containing a space
            // becomes several.
            var info = new ProcessStartInfo(plik, String.Join(" ", argumenty))
            {
                UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var proces = Process.Start(info))
            {
                // Output is read to the end before waiting, so the child cannot stall on a full
                // pipe; standard error is not captured.
                string wynik = proces.StandardOutput.ReadToEnd();
                proces.WaitForExit();
                return wynik;
            }
        }

        static string Python(string kod, params string[] argumenty)
        {
            // Every call overwrites the same script path.
            File.WriteAllText("/tmp/backend/test.py", kod);
            return Uruchom("/usr/bin/python3", new[] { "/tmp/backend/test.py" }.Concat(argumenty).ToArray()).Trim();
        }

        /// <summary>
        /// Makes the test's folders and databases (each with one row holding its name), writes its
        /// settings over the defaults and runs the program; returns its console.
        /// </summary>
        public static string Kopia(string test, string[] bazy, params string[] ustawienia)
        {
            string folder = "/tmp/backend/testy/" + test;
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder + "/tymczasowe");
            Directory.CreateDirectory(folder + "/kopie");
            if (Directory.Exists("/tmp/backend/ftp/" + test))
                Directory.Delete("/tmp/backend/ftp/" + test, true);
            Directory.CreateDirectory("/tmp/backend/ftp/" + test);
            // Recreates each named database under /tmp/backend/dane with one towary row holding
            // its own name; an empty list creates none.
            Python("import os,sqlite3,sys\nfor n in sys.argv[1:]:\n if os.path.exists(f'/tmp/backend/dane/{n}.db'): os.remove(f'/tmp/backend/dane/{n}.db')\n"
                + " db=sqlite3.connect(f'/tmp/backend/dane/{n}.db'); db.execute('create table towary(nazwa)'); db.execute('insert into towary values (?)', (n,)); db.commit()", bazy);

            var wartosci = new Dictionary<string, string>();
            // Defaults come from BackEnd.ini four folders above the output directory, split on
            // CRLF; overrides come after them, so an override replaces a default with the same
            // key.
            foreach (var wiersz in File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../BackEnd.ini")).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Concat(ustawienia))
            {
                // Splits at the first '=' only, so values may contain '='; a line without '='
                // throws at dane[1].
                var dane = wiersz.Split(new[] { '=' }, 2);
                // Moves every path into the test folder, overrides included: /tmp/backend/brak
                // becomes /tmp/backend/testy/bezftp/brak, which is never created.
                wartosci[dane[0]] = dane[1].Replace("/tmp/backend/", folder + "/");
            }
            // Set after the merge so no override changes it; uploads are checked in
            // /tmp/backend/ftp/<test>.
            wartosci["FTP_Katalog"] = "/" + test;
            File.WriteAllText(folder + "/BackEnd.ini", String.Join("\r\n", wartosci.Select(w => w.Key + "=" + w.Value)));
            return Uruchom("mono", Program, folder + "/BackEnd.ini");
        }

        static string[] Pliki(string folder)
        {
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        static string[] Maile()
        {
            // Keeps the part of each message after the first blank line and decodes it from Base64
            // as UTF-8; headers are dropped.
            return Directory.GetFiles(Poczta).Select(m => Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(m).Split(new[] { "\n\n" }, 2, StringSplitOptions.None)[1]))).ToArray();
        }

        /// <summary>The list query picks testlista1 and testlista2, not testlista3; everything is on.</summary>
        public class PelnaKopia
        {
            /// <summary>
            /// The field initializer runs the full backup once, when the fixture is created for
            /// this class.
            /// </summary>
            public string Konsola = Kopia("pelna", new[] { "testlista1", "testlista2", "testlista3" },
                "SQL_ZapytanieListaBaz=SELECT name AS NazwaBazy FROM sys.databases WHERE name = 'testlista1' OR name = 'testlista2'");
            /// <summary>
            /// Only lines containing a tab count as report lines.
            /// </summary>
            public string[] Raport { get { return Konsola.Split('\n').Where(l => l.Contains("\t")).ToArray(); } }
        }

        readonly PelnaKopia pelna;
        public Testy(PelnaKopia pelna) { this.pelna = pelna; }

        [Fact]
        public void BezArgumentu_TylkoKomunikat()
        {
            // Runs with no ini path; blank lines are dropped before comparing.
            var wiersze = Uruchom("mono", Program).Split('\n').Where(l => l.Trim().Length > 0).ToArray();
            Assert.Equal(new[] { "SQLBackup 1.2. (c) 2012 allemex.pl", "[BŁĄD] Wskaż plik konfiguracyjny" }, wiersze);
        }

        [Fact]
        public void ZapytanieListaBaz_KopiujeWybraneBazy()
        {
            Assert.Contains("Tworzenie kopii zapasowej: testlista1", pelna.Konsola);
            Assert.Contains("Tworzenie kopii zapasowej: testlista2", pelna.Konsola);
            Assert.DoesNotContain("testlista3", pelna.Konsola);
            Assert.DoesNotContain("[BŁĄD]", pelna.Konsola);
        }

        [Fact]
        public void Archiwum_WymagaHaslaAesIZawieraKopie()
        {
            using (var zip = new ZipFile(String.Format("/tmp/backend/ftp/pelna/testlista1_{0}.zip", Dzis)))
            {
                Assert.Equal(new[] { "testlista1_" + Dzis + ".bak" }, zip.Cast<ZipEntry>().Select(w => w.Name).ToArray());
                Assert.Equal(256, zip[0].AESKeySize);
                // Without the password, reading the AES entry must fail.
                Assert.ThrowsAny<Exception>(() => zip.GetInputStream(zip[0]).ReadByte());
                zip.Password = "tajne";
                using (var plik = File.Create("/tmp/backend/test.bak"))
                    zip.GetInputStream(zip[0]).CopyTo(plik);
            }
            Assert.Equal("[('testlista1',)]", Python(Bak, "/tmp/backend/test.bak"));
        }

        [Fact]
        public void Ftp_OtrzymujeArchiwaPodNazwaKoncowa()
        {
            Assert.Equal(new[] { "testlista1_" + Dzis + ".zip", "testlista2_" + Dzis + ".zip" }, Pliki("/tmp/backend/ftp/pelna"));
            // After upload, the temporary folder is expected to be empty.
            Assert.Empty(Pliki("/tmp/backend/testy/pelna/tymczasowe"));
        }

        [Fact]
        public void KopiujPliki_KopiujeArchiwa()
        {
            Assert.Equal(new[] { "testlista1_" + Dzis + ".zip", "testlista2_" + Dzis + ".zip" }, Pliki("/tmp/backend/testy/pelna/kopie"));
        }

        [Fact]
        public void Mail_ZawieraRaport()
        {
            // Three report lines per database, for the two selected databases.
            Assert.Equal(6, pelna.Raport.Length);
            // The body is HTML, with each report line followed by <br/>; Contains is used because
            // the spool holds other messages too.
            Assert.Contains("<html><body>" + String.Join("", pelna.Raport.Select(l => l + "<br/>")) + "</body></html>", Maile());
        }

        [Fact]
        public void PlikLogu_ZawieraRaport()
        {
            // The log holds exactly the report lines, in the same order.
            Assert.Equal(pelna.Raport, File.ReadAllLines("/tmp/backend/testy/pelna/kopia.log"));
        }

        [Fact]
        public void JednaBazaBezArchiwum_WysylaIKopiujeBak()
        {
            // With the archive off, the .bak itself is uploaded and copied.
            string konsola = Kopia("jedna", new[] { "testjedna" }, "SQL_PobierzAutomatycznie=0", "SQL_BazaDanych=testjedna", "ZIP_TworzArchiwum=0");
            Assert.Contains("Kopiowanie pliku: testjedna", konsola);
            Assert.Equal(new[] { "testjedna_" + Dzis + ".bak" }, Pliki("/tmp/backend/ftp/jedna"));
            Assert.Equal("[('testjedna',)]", Python(Bak, "/tmp/backend/testy/jedna/kopie/testjedna_" + Dzis + ".bak"));
            Assert.Empty(Pliki("/tmp/backend/testy/jedna/tymczasowe"));
            // A second run with the same ini finds that day's files already uploaded and copied,
            // and must still report no error.
            Assert.DoesNotContain("[BŁĄD]", Uruchom("mono", Program, "/tmp/backend/testy/jedna/BackEnd.ini"));
        }

        [Fact]
        public void BezFtpIBezFolderuKopii_ArchiwumZostaje()
        {
            // With FTP off and a copy target that does not exist, the archive stays in tymczasowe.
            string konsola = Kopia("bezftp", new[] { "testbezftp" }, "SQL_PobierzAutomatycznie=0", "SQL_BazaDanych=testbezftp", "FTP_Wysylaj=0", "KopiujPliki_Sciezka=/tmp/backend/brak");
            Assert.DoesNotContain("[BŁĄD]", konsola);
            Assert.Equal(new[] { "testbezftp_" + Dzis + ".zip" }, Pliki("/tmp/backend/testy/bezftp/tymczasowe"));
            Assert.Empty(Pliki("/tmp/backend/ftp/bezftp"));
            // Matches any message in the shared spool.
            Assert.Contains(Maile(), m => m.Contains("Tworzenie archiwum: testbezftp"));
        }

        [Fact]
        public void BrakBazy_BladWLoguBezWysylania()
        {
            // Mail count before the run; an error must add no message.
            int maile = Maile().Length;
            // No database is created, so testbrak does not exist.
            Kopia("brak", new string[0], "SQL_PobierzAutomatycznie=0", "SQL_BazaDanych=testbrak");
            Assert.Contains("[BŁĄD]", File.ReadAllText("/tmp/backend/testy/brak/kopia.log"));
            Assert.Empty(Pliki("/tmp/backend/ftp/brak"));
            Assert.Equal(maile, Maile().Length);
        }
    }
}
