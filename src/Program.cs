/*
 * Runs one backup pass driven by a key=value configuration file named as the first argument. It
 * fills a settings dictionary and opens the log file, then either reads database names from a
 * query or takes the single configured database. For each name it runs BACKUP DATABASE to a dated
 * .bak in the temporary folder, may zip it, upload it by FTP and copy it to a folder, then removes
 * local files. Each step is added to a report that can be mailed as HTML and is written to the log
 * at the end.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Core;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net;

namespace SQLBackup
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("SQLBackup 1.2. (c) 2012 allemex.pl");
            Console.WriteLine("\r\n\r\n");

            // Stays null when the configuration cannot be read or has no PlikLogu key; every later
            // write checks for null.
            TextWriter writer = null;

            // Without a configuration path nothing is logged or reported; the program just exits.
            if (args.Length < 1)
            {
                Console.WriteLine("[BŁĄD] Wskaż plik konfiguracyjny");
                return;
            }

            Dictionary<string, string> Ustawienia = new Dictionary<string, string>();
            List<string> ListaBaz = new List<string>();
            List<string> Raport = new List<string>();
            
            try
            {
                TextReader tr = File.OpenText(args[0]);

                var odczyt = tr.ReadToEnd();
                tr.Close();
                // Only CRLF splits lines; with bare LF endings the whole text is one line, and its
                // first '=' makes a single key holding everything after it.
                string[] SeparatorWiersza = { "\r\n" };
                var parametry = new List<string>();
                var wiersze = odczyt.Split(SeparatorWiersza, StringSplitOptions.None);

                foreach (var wiersz in wiersze)
                    parametry.Add(wiersz);

                parametry.ForEach(delegate(string wiersz)
                                            {
                                                char[] SeparatorWartosci = { '=' };
                                                // Only the first '=' separates the key from the
                                                // value. Lines without '=' are ignored.
                                                var dane = wiersz.Split(SeparatorWartosci, 2);
                                                // Keys are case-sensitive and kept as written,
                                                // including spaces around '='; a repeated key makes
                                                // Add throw, which ends parsing in the catch below.
                                                if (dane.Length > 1)
                                                    Ustawienia.Add(dane[0], dane[1]);

                                            });
                // The log file is created or emptied before any work, but report lines are written
                // to it only when the run ends.
                writer = File.CreateText(Ustawienia["PlikLogu"]);
            }
            catch (Exception ex)
            {
                // Errors here reach only the console; execution goes on, and a missing setting
                // then throws in the next block.
                Console.WriteLine("[BŁAD] " + ex.Message);
            }
            

            try
            {
                // Every key read without ContainsKey is required: a missing one throws
                // KeyNotFoundException, caught at the end, which stops the run.
                if (Ustawienia["SQL_PobierzAutomatycznie"].Equals("1"))
                {
                    using (var con = new SqlConnection(new SqlConnectionStringBuilder()
                    {
                        ApplicationName = "SQLBackup",
                        DataSource = Ustawienia["SQL_Adres"],
                        UserID = Ustawienia["SQL_Uzytkownik"],
                        Password = Ustawienia["SQL_Haslo"],
                        InitialCatalog = Ustawienia["SQL_BazaDanych"]
                    }.ToString()))
                    {
                        con.Open();
                        // SQL_ZapytanieListaBaz must return a column named NazwaBazy; each row's
                        // value becomes one database to back up, in row order.
                        using (var adapter = new SqlDataAdapter(Ustawienia["SQL_ZapytanieListaBaz"], con))
                        {
                            using (var ds = new DataSet())
                            {
                                ds.Tables.Add("dane");
                                ds.Tables["dane"].BeginLoadData();
                                adapter.Fill(ds.Tables["dane"]);
                                ds.Tables["dane"].EndLoadData();

                                foreach (DataRow row in ds.Tables["dane"].Rows)
                                {
                                    ListaBaz.Add(row["NazwaBazy"].ToString());
                                }
                            }
                        }
                        con.Close();
                    }
                }
                else
                    ListaBaz.Add(Ustawienia["SQL_BazaDanych"]);

                // One connection serves all backups; it opens in SQL_BazaDanych and is switched to
                // each database with ChangeDatabase.
                using (var con = new SqlConnection(new SqlConnectionStringBuilder()
                {
                    ApplicationName = "SQLBackup",
                    DataSource = Ustawienia["SQL_Adres"],
                    UserID = Ustawienia["SQL_Uzytkownik"],
                    Password = Ustawienia["SQL_Haslo"],
                    InitialCatalog = Ustawienia["SQL_BazaDanych"]
                }.ToString()))
                {
                    con.Open();

                    foreach (string BazaDanych in ListaBaz)
                    {
                        // The name is the database name plus today's date as yyyy-MM-dd, so two
                        // runs on the same day reuse the same file names.
                        string NazwaPliku = BazaDanych + "_" + DateTime.Today.ToString("yyyy-MM-dd");
                        Narzedzia.Raportuj(Raport, String.Format("{0}\t{1}", DateTime.Now.ToString(), "Tworzenie kopii zapasowej: " + BazaDanych));
                        con.ChangeDatabase(BazaDanych);

                        // WITH FORMAT starts a new media set in the target file, so a .bak left
                        // from an earlier run that day is overwritten rather than appended to.
                        using (var cmd = new SqlCommand("backup database @BazaDanych to disk=@PlikKopii with format", con))
                        {
                            cmd.Parameters.AddWithValue("@BazaDanych", BazaDanych);
                            // The SQL Server process resolves this path, while this program later
                            // zips and deletes the same path, so FolderTymczasowy must point to
                            // the same place for both.
                            cmd.Parameters.AddWithValue("@PlikKopii", String.Format("{0}\\{1}.bak", Ustawienia["FolderTymczasowy"], NazwaPliku));
                            // The timeout is in seconds; 300000000 seconds is about 9.5 years, so
                            // the backup is in practice never cut off.
                            cmd.CommandTimeout = 300000000;
                            cmd.ExecuteNonQuery();
                        }

                        if (Ustawienia["ZIP_TworzArchiwum"].Equals("1"))
                        {
                            Narzedzia.Raportuj(Raport, String.Format("{0}\t{1}", DateTime.Now.ToString(), "Tworzenie archiwum: " + BazaDanych));
                            // The zip is written next to the .bak in FolderTymczasowy;
                            // ZIP_HasloZabezpieczajace is required on this path.
                            Narzedzia.Spakuj(NazwaPliku + ".bak", NazwaPliku + ".zip", Ustawienia["FolderTymczasowy"], Ustawienia["ZIP_HasloZabezpieczajace"]);

                            // This line is reported even when FTP_Wysylaj is absent or not 1.
                            Narzedzia.Raportuj(Raport, String.Format("{0}\t{1}", DateTime.Now.ToString(), "Wysyłanie na serwer: " + BazaDanych));

                            // FTP_Wysylaj and KopiujPliki_Sciezka are optional; without them the
                            // upload or copy is skipped.
                            if (Ustawienia.ContainsKey("FTP_Wysylaj") && Ustawienia["FTP_Wysylaj"].Equals("1"))
                            {
                                Narzedzia.WyslijPlik(Ustawienia["FTP_Adres"], Ustawienia["FTP_Uzytkownik"], Ustawienia["FTP_Haslo"], Ustawienia["FTP_Katalog"], Ustawienia["FolderTymczasowy"] + "\\" + NazwaPliku + ".zip", NazwaPliku + ".zip");
                            }

                            if (Ustawienia.ContainsKey("KopiujPliki_Sciezka") && !String.IsNullOrEmpty(Ustawienia["KopiujPliki_Sciezka"]) && Directory.Exists(Ustawienia["KopiujPliki_Sciezka"]))
                            {
                                // A file of the same name from an earlier run on the same day is
                                // overwritten.
                                File.Copy(Ustawienia["FolderTymczasowy"] + "\\" + NazwaPliku + ".zip", Ustawienia["KopiujPliki_Sciezka"] + "\\" + NazwaPliku + ".zip", true);
                            }

                        }
                        else
                        {
                            Narzedzia.Raportuj(Raport, String.Format("{0}\t{1}", DateTime.Now.ToString(), "Wysyłanie na serwer: " + BazaDanych));

                            if (Ustawienia.ContainsKey("FTP_Wysylaj") && Ustawienia["FTP_Wysylaj"].Equals("1"))
                            {
                                Narzedzia.WyslijPlik(Ustawienia["FTP_Adres"], Ustawienia["FTP_Uzytkownik"], Ustawienia["FTP_Haslo"], Ustawienia["FTP_Katalog"], Ustawienia["FolderTymczasowy"] + "\\" + NazwaPliku + ".bak", NazwaPliku + ".bak");
                            }

                            if (Ustawienia.ContainsKey("KopiujPliki_Sciezka") && !String.IsNullOrEmpty(Ustawienia["KopiujPliki_Sciezka"]) && Directory.Exists(Ustawienia["KopiujPliki_Sciezka"]))
                            {
                                Narzedzia.Raportuj(Raport, String.Format("{0}\t{1}", DateTime.Now.ToString(), "Kopiowanie pliku: " + BazaDanych));
                                File.Copy(Ustawienia["FolderTymczasowy"] + "\\" + NazwaPliku + ".bak", Ustawienia["KopiujPliki_Sciezka"] + "\\" + NazwaPliku + ".bak", true);
                            }
                        }
                        // The .bak is removed after each database's steps, whether or not it was
                        // zipped, so only the zip can remain.
                        if (File.Exists(Ustawienia["FolderTymczasowy"] + "\\" + NazwaPliku + ".bak"))
                        {
                            File.Delete(Ustawienia["FolderTymczasowy"] + "\\" + NazwaPliku + ".bak");
                        }

                        // The zip is kept locally unless it was uploaded by FTP; with only the
                        // folder copy enabled it stays in FolderTymczasowy.
                        if(Ustawienia.ContainsKey("FTP_Wysylaj") && Ustawienia["FTP_Wysylaj"].Equals("1") && File.Exists(Ustawienia["FolderTymczasowy"] + "\\" + NazwaPliku + ".zip"))
                            File.Delete(Ustawienia["FolderTymczasowy"] + "\\" + NazwaPliku + ".zip");

                    }
                    con.Close();

                       
                }

                // The mail goes out only after every database is handled; an exception jumps to
                // the catch and skips it.
                if (Ustawienia["SMTP_Powiadamiaj"].Equals("1"))
                {

                    MailAddress from = new MailAddress(Ustawienia["SMTP_AdresNadawcy"]);
                    MailAddress to = new MailAddress(Ustawienia["SMTP_AdresOdbiorcy"]);
                    MailMessage message = new MailMessage(from, to);
                    message.BodyEncoding = Encoding.UTF8;
                    message.IsBodyHtml = true;
                    message.Subject = String.Format("[SQL Backup] Raport z dnia {0}", DateTime.Now.ToString());
                    message.Body = "<html><body>";
                    // Report lines go in as they are with <br/> after each; their tab separators
                    // render as plain spaces in HTML.
                    foreach (var linia in Raport)
                        message.Body += linia + "<br/>";
                    message.Body += "</body></html>";

                    // SMTP_Port must parse as an integer, or Convert throws into the catch below.
                    SmtpClient client = new SmtpClient(Ustawienia["SMTP_Adres"], Convert.ToInt32(Ustawienia["SMTP_Port"]));
                    NetworkCredential smtpCredential = new NetworkCredential(Ustawienia["SMTP_Uzytkownik"], Ustawienia["SMTP_Haslo"]);
                    client.Credentials = smtpCredential;
                    client.Send(message);
                    message.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any failure in backup, archive, upload or mail lands here and stops all further
                // work. The message and the stack trace go to the console, the report and the log
                // file.
                Narzedzia.Raportuj(Raport, String.Format("{0}\t{1}", DateTime.Now, "[BŁĄD] " + ex.ToString()));
                if(writer != null)
                    writer.WriteLine(String.Format("{0}\t{1}", DateTime.Now, "[BŁĄD] " + ex.ToString()));
            }
            // An error line reaches the log twice: written directly in the catch and again here as
            // part of the report.
            if (writer != null)
            {
                foreach (var r in Raport)
                    writer.WriteLine(r);

                // Close the stream.
                writer.Close();
            }
        }
    }
}
