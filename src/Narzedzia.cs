/*
 * Helpers for the backup run: append a line to the shared report while echoing it to the console,
 * pack one file into a password-protected zip, and upload a file over FTP. Spakuj reads its source
 * from the same folder it writes the archive to, so the source file must already sit in
 * SciezkaDocelowa. WyslijPlik uploads under a temporary name and renames only after the transfer,
 * so the final name appears only for a complete file.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Core;
using System.Collections.Generic;
using Rebex.Net;
namespace SQLBackup
{
    public class Narzedzia
    {
        /// <summary>
        /// Keeps the report list and the console in step; Program later mails this same list and
        /// writes it to the log file.
        /// </summary>
        public static void Raportuj(List<string> Raport, string Tekst)
        {
            Raport.Add(Tekst);
            Console.WriteLine(Tekst);
        }

        /// <summary>
        /// Both file names are bare names joined to SciezkaDocelowa with a backslash; File.Create
        /// replaces any archive of the same name.
        /// </summary>
        public static void Spakuj(string PlikZrodlowy, string PlikArchiwum, string SciezkaDocelowa, string Haslo)
        {
            using (ZipOutputStream zipstream = new ZipOutputStream(File.Create(String.Format("{0}\\{1}", SciezkaDocelowa, PlikArchiwum))))
            {
                zipstream.SetLevel(Deflater.BEST_COMPRESSION);
                zipstream.Password = Haslo;

                // The entry takes the bare source name, so the archive holds one file with no
                // folder path.
                ZipEntry entry = new ZipEntry(PlikZrodlowy);
                entry.DateTime = DateTime.Now;
                // AES-256 rather than the weak legacy zip encryption.
                entry.AESKeySize = 256;
                zipstream.PutNextEntry(entry);

                using (FileStream fs = File.OpenRead(String.Format("{0}\\{1}", SciezkaDocelowa, PlikZrodlowy)))
                {
                    byte[] buffer = new byte[4096];
                    int sourceBytes;
                    // The loop ends once Read returns 0, and that last pass writes zero bytes.
                    do
                    {
                        sourceBytes = fs.Read(buffer, 0, buffer.Length);
                        zipstream.Write(buffer, 0, sourceBytes);
                    } while (sourceBytes > 0);
                }

                zipstream.Finish(); zipstream.Close();
            }
        }

        public static void WyslijPlik(string Serwer, string Uzytkownik, string Haslo, string FolderFTP, string PlikZrodlowy, string PlikDocelowy)
        {
            using (Ftp ftp = new Ftp())
            {
                ftp.Connect(Serwer);
                ftp.Login(Uzytkownik, Haslo);

                // A GUID name keeps a partial upload from being taken for the finished file or
                // colliding with it.
                string tempName = Guid.NewGuid().ToString() + ".tmp";
                ftp.PutFile(PlikZrodlowy, FolderFTP + "/" + tempName);
                ftp.Rename(FolderFTP + "/" + tempName, FolderFTP + "/" + PlikDocelowy);

                ftp.Disconnect();
            }
        }
    }
}
