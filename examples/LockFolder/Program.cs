/*
 * Console tool that moves pictures from a source folder (args[0]) into a destination folder
 * (args[1]) through DirectoryLocker, writing an XML record to the file at args[2]. Console
 * callbacks report each move, each failure and each finished folder, and the failure count comes
 * last.
 */
using System;
using System.Xml;
using PictureOrganizer.Utilities;

namespace LockFolder
{
    public class Program
    {
        public static void Main(string[] args)
        {
            DirectoryLocker.OnLockFile = delegate (string sourcePath, string destPath)
            {
                Console.WriteLine(string.Format("Locked {0} -> {1}", sourcePath, destPath));
            };
            DirectoryLocker.OnFailedLockFile = delegate (string sourcePath, string destPath)
            {
                Console.WriteLine(string.Format("Failed {0} -> {1}", sourcePath, destPath));
            };
            DirectoryLocker.OnLockDirectory = delegate (string sourcePath, string destPath)
            {
                Console.WriteLine(string.Format("Folder {0} done", sourcePath));
            };

            int errors;
            // The using block disposes the writer before the count is printed, so the record file
            // is complete by then.
            using (XmlWriter writer = XmlWriter.Create(args[2]))
            {
                errors = DirectoryLocker.PrepareLockDictionary(args[0], writer, args[1]);
            }
            Console.WriteLine(string.Format("Failures: {0}", errors));
        }
    }
}
