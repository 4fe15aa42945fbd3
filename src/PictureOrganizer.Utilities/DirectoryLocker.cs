/*
 * Moves image files from a folder tree into one destination folder, renaming each to the prefix, a
 * four-digit running number, an underscore and the original name. PrepareLockDictionary walks each
 * folder and writes a nested "folder" element, with a "file" element per moved file. Where a
 * folder holds order.ini, the entries it lists go first and the rest follow. A single counter
 * passed by ref numbers files across the whole tree. Static handlers are told of each move, each
 * failure and each finished folder, and the error counts of all levels are summed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace PictureOrganizer.Utilities
{
    public delegate void DirectoryLockerHandler(string sourcePath, string destPath);

    public class DirectoryLocker
    {
        /// <summary>
        /// Lower-case extensions with the leading dot. The static constructor fills it once;
        /// calling InitializeSupportFormat again only adds duplicates, which Contains ignores.
        /// </summary>
        static List<string> supportFormat = new List<string>();

        public static DirectoryLockerHandler OnLockFile;
        public static DirectoryLockerHandler OnFailedLockFile;
        public static DirectoryLockerHandler OnLockDirectory;
        /// <summary>
        /// Shared by every call, so changing it affects all later renames.
        /// </summary>
        public static string prefix = "PB";

        static DirectoryLocker()
        {
            InitializeSupportFormat();
        }

        public static void InitializeSupportFormat()
        {
            supportFormat.Add(".jpg");
            supportFormat.Add(".jpeg");
        }

        public static bool IsFormatSupported(string format)
        {
            // Expects the dot form that Path.GetExtension returns, and lower-cases the input so
            // ".JPG" matches ".jpg".
            return supportFormat.Contains(format.ToLower());
        }

        /// <summary>
        /// On success destFile holds the name actually used. Any exception is reported as false
        /// instead.
        /// </summary>
        private static bool MoveFile(string sourceFile, ref string destFile)
        {
            int id = 0;
            string takenFile = destFile;
            // The suffix is always built from the first requested name, so suffixes never pile up:
            // if PB0001_a.jpg exists, the names tried are PB0001_a01.jpg, then PB0001_a02.jpg, and
            // so on.
            while (File.Exists(destFile))
            {
                string sid = string.Format("{0:D2}", ++id);
                destFile = Path.Combine(Path.GetDirectoryName(takenFile), Path.GetFileNameWithoutExtension(takenFile) + sid + Path.GetExtension(takenFile));
            }

            try
            {
                FileAttributes sourceFileAttrs = File.GetAttributes(sourceFile);

                //因為Move檔案後檔案屬性會被僅制設成Normal，也可能會丟出不能改屬性的例外。
                File.SetAttributes(sourceFile, FileAttributes.Normal);
                // The moved file therefore carries the current time as its last write time.
                File.SetLastWriteTime(sourceFile, DateTime.Now);

                File.Move(sourceFile, destFile);
                // Puts back the attributes read before the move, on the new path.
                File.SetAttributes(destFile, sourceFileAttrs);
            }
            catch
            {
                return false;
            }
            return true;
        }

        private static bool LockFile(string path, XmlWriter writer, int lockNum, string destFolder)
        {
            // For example, lockNum 7 and IMG.jpg give PB0007_IMG.jpg.
            string sLockNum = string.Format("{0:D4}", lockNum);
            string fileName = prefix + sLockNum + "_" + Path.GetFileName(path);
            string destFile = Path.Combine(destFolder, fileName);
            if (MoveFile(path, ref destFile))
            {
                writer.WriteStartElement("file");
                writer.WriteElementString("originalname", path);
                writer.WriteElementString("lastname", destFile);
                writer.WriteEndElement();
                if (OnLockFile != null)
                {
                    OnLockFile(path, destFile);
                }
                return true;
            }
            else
            {
                if (OnFailedLockFile != null)
                {
                    // Reports the requested name, not any suffixed name MoveFile may have tried.
                    OnFailedLockFile(path, Path.Combine(destFolder, fileName));
                }
                return false;
            }
        }

        //處理沒有Ini的狀況
        private static int PrepareLockDictionaryWithoutIni(string dirPath, XmlWriter writer, ref int lockBeginNum, string destFolder)
        {
            int errors = 0;
            string[] children = Directory.GetDirectories(dirPath);
            // Subfolders are numbered before this folder's own files. Each goes through
            // PrepareLockDictionary, so it gets its own folder element and may use its own
            // order.ini.
            foreach (string sChild in children)
            {
                errors += PrepareLockDictionary(sChild, writer, ref lockBeginNum, destFolder);
            }

            string[] childFiles = Directory.GetFiles(dirPath);
            foreach (string childFile in childFiles)
            {
                string ext = Path.GetExtension(childFile);
                if (IsFormatSupported(ext))
                {
                    // The counter advances even when the move fails, so a failed file uses up its
                    // number. Files of unsupported types do not.
                    if (!LockFile(childFile, writer, lockBeginNum++, destFolder))
                    {
                        errors++;
                    }
                }

            }

            // PrepareLockDictionary raises this handler again for the same folder once this method
            // returns.
            if (OnLockDirectory != null)
            {
                OnLockDirectory(dirPath, destFolder);
            }

            return errors;
        }

        public static int PrepareLockDictionary(string dirPath, XmlWriter writer, string destFolder)
        {
            // Numbering starts at 0001.
            int lockBeginNum = 1;
            return PrepareLockDictionary(dirPath, writer, ref lockBeginNum, destFolder);
        }

        /// <summary>
        /// Unlike PrepareLockDictionary, this moves every file whatever its extension. It writes no
        /// XML, reads no order.ini and deletes no folders.
        /// </summary>
        public static int PrepareLockDictionaryWithoutRecord(string dirPath, ref int lockBeginNum, string destFolder)
        {
            if (!Directory.Exists(dirPath))
            {
                return 0;
            }
            int errors = 0;

            string[] children = Directory.GetDirectories(dirPath);
            foreach (string sChild in children)
            {
                errors += PrepareLockDictionaryWithoutRecord(sChild, ref lockBeginNum, destFolder);
            }

            string[] childFiles = Directory.GetFiles(dirPath);
            foreach (string childFile in childFiles)
            {
                string sLockNum = string.Format("{0:D4}", lockBeginNum++);
                string fileName = prefix + sLockNum + "_" + Path.GetFileName(childFile);
                string destFile = Path.Combine(destFolder, fileName);
                if (MoveFile(childFile, ref destFile))
                {
                    if (OnLockFile != null)
                    {
                        OnLockFile(childFile, destFile);
                    }
                }
                else
                {
                    errors++;
                    if (OnFailedLockFile != null)
                    {
                        OnFailedLockFile(childFile, Path.Combine(destFolder, fileName));
                    }
                }
            }

            if (OnLockDirectory != null)
            {
                OnLockDirectory(dirPath, destFolder);
            }

            return errors;
        }

        public static int PrepareLockDictionary(string dirPath, XmlWriter writer, ref int lockBeginNum, string destFolder)
        {
            if (!Directory.Exists(dirPath))
            {
                return 0;
            }

            int errors = 0;

            // Opened before either branch, so files moved in this folder, and nested folder
            // elements, land inside it.
            writer.WriteStartElement("folder");
            writer.WriteAttributeString("name", dirPath);

            string iniPath = Path.Combine(dirPath, "order.ini");
            if (!File.Exists(iniPath))
            {
                errors +=PrepareLockDictionaryWithoutIni(dirPath, writer, ref lockBeginNum, destFolder);
            }
            else
            {
                string[] childFiles = Directory.GetFiles(dirPath);
                // Copies of the folder listing. Entries handled through order.ini are taken out,
                // and what remains is processed afterwards.
                List<string> lastChildFiles = new List<string>(childFiles);

                List<string> lastChildDirectorys = new List<string>(Directory.GetDirectories(dirPath));

                FileStream fsRead = null;
                StreamReader srFileReader = null;
                try
                {
                    fsRead = new FileStream(iniPath, FileMode.Open);
                    srFileReader = new StreamReader(fsRead);
                    string line = srFileReader.ReadLine();
                    while (line != null)
                    {
                        // The existence test joins only the line's last name segment to dirPath.
                        // The line itself is what gets processed and removed from the leftover
                        // lists, so removal only matches when it equals the listed path exactly.
                        if (Directory.Exists(Path.Combine(dirPath, Path.GetFileName(line))))
                        {
                            errors+=PrepareLockDictionary(line, writer, ref lockBeginNum, destFolder);
                            lastChildDirectorys.Remove(line);
                        }
                        else if (File.Exists(Path.Combine(dirPath, Path.GetFileName(line))))
                        {
                            if (!LockFile(line, writer, lockBeginNum++, destFolder))
                            {
                                errors++;
                            }
                            else
                            {
                                // A listed file is dropped from the leftovers only after a
                                // successful move. A failed one stays and is tried again below if
                                // its extension is supported.
                                if (lastChildFiles.Contains(line))
                                {
                                    lastChildFiles.Remove(line);
                                }
                            }
                        }
                        line = srFileReader.ReadLine();
                    }
                    foreach (string childDirectory in lastChildDirectorys)
                    {
                        // Skips folders that no longer exist, such as ones deleted after a nested
                        // call emptied them.
                        if (Directory.Exists(childDirectory))
                        {
                            errors+=PrepareLockDictionary(childDirectory, writer, ref lockBeginNum, destFolder);
                        }
                    }
                    foreach (string childFile in lastChildFiles)
                    {
                        string ext = Path.GetExtension(childFile);
                        // Leftover files are filtered by extension, which also skips order.ini
                        // itself. Files named in order.ini were moved without this check.
                        if (IsFormatSupported(ext))
                        {
                            if (!LockFile(childFile, writer, lockBeginNum++, destFolder))
                            {
                                errors++;
                            }
                        }

                    }
                }
                catch
                {
                    // Any exception in the order.ini path falls back to the plain walk. That walk
                    // sees only what has not yet moved, and numbering continues from the current
                    // counter.
                    errors += PrepareLockDictionaryWithoutIni(dirPath, writer, ref lockBeginNum, destFolder);
                }
                finally
                {
                    if (srFileReader != null)
                    {
                        srFileReader.Close();
                    }
                    if (fsRead != null)
                    {
                        fsRead.Close();
                    }

                }
            }
            // The text node makes the writer emit separate start and end tags instead of a
            // self-closing element.
            writer.WriteString(" ");
            writer.WriteEndElement();

            //防止資料夾被清空的情形
            if (dirPath != destFolder && Directory.GetFileSystemEntries(dirPath).Length == (File.Exists(iniPath) ? 1 : 0))
            {
                Directory.Delete(dirPath, true);
            }
            // Raised after the possible delete, so the folder may already be gone when handlers
            // run.
            if (OnLockDirectory != null)
            {
                OnLockDirectory(dirPath, destFolder);
            }
            return errors;
        }
    }
}
