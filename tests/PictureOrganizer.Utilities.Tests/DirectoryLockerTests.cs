/*
 * xUnit tests of DirectoryLocker: each test builds a folder tree under its own random temp
 * directory, runs a lock method and checks the destination names, what is left in the source, the
 * callbacks and the XML record. Moved files are named PB, a four-digit counter, an underscore and
 * the original name. The counter starts at 1 unless passed by ref, and it goes up once per moved
 * file. Because the callbacks are static, Dispose clears them as well as deleting the temp tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Xunit;

namespace PictureOrganizer.Utilities.Tests
{
    public class DirectoryLockerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty folder and
        /// tests cannot see each other's files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public DirectoryLockerTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            // These static handlers would otherwise stay set and record moves for later tests in
            // the same process.
            DirectoryLocker.OnLockFile = null;
            DirectoryLocker.OnFailedLockFile = null;
            DirectoryLocker.OnLockDirectory = null;
            Directory.Delete(root, true);
        }

        private string MakeFile(string folder, string name, string content)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Directory.GetFiles gives no order it promises, so the tests sort by ordinal before
        /// comparing with the expected arrays.
        /// </summary>
        private static string[] SortedFiles(string folder)
        {
            string[] files = Directory.GetFiles(folder);
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }

        [Fact]
        public void LocksPicturesWithRecordSubFoldersFirst()
        {
            string source = Path.Combine(root, "source");
            string sub = Path.Combine(source, "sub");
            string dest = Path.Combine(root, "dest");
            Directory.CreateDirectory(dest);
            string subPicture = MakeFile(sub, "a.jpg", "a");
            string picture = MakeFile(source, "b.JPEG", "b");
            string text = MakeFile(source, "c.txt", "c");
            string first = Path.Combine(dest, "PB0001_a.jpg");
            string second = Path.Combine(dest, "PB0002_b.JPEG");
            List<string> moves = new List<string>();
            DirectoryLocker.OnLockFile = delegate (string sourcePath, string destPath)
            {
                moves.Add(string.Format("{0}>{1}", sourcePath, destPath));
            };

            StringBuilder record = new StringBuilder();
            int errors;
            using (XmlWriter writer = XmlWriter.Create(record))
            {
                errors = DirectoryLocker.PrepareLockDictionary(source, writer, dest);
            }

            Assert.Equal(0, errors);
            Assert.Equal(new string[] { first, second }, SortedFiles(dest));
            Assert.Equal(new string[] { text }, Directory.GetFileSystemEntries(source));
            Assert.Equal(new string[] { subPicture + ">" + first, picture + ">" + second }, moves);
            XmlDocument document = new XmlDocument();
            document.LoadXml(record.ToString());
            XmlElement outer = document.DocumentElement;
            XmlElement inner = (XmlElement)outer.SelectSingleNode("folder");
            Assert.Equal(source, outer.GetAttribute("name"));
            Assert.Equal(sub, inner.GetAttribute("name"));
            Assert.Equal(subPicture, inner.SelectSingleNode("file/originalname").InnerText);
            Assert.Equal(first, inner.SelectSingleNode("file/lastname").InnerText);
            Assert.Equal(picture, outer.SelectSingleNode("file/originalname").InnerText);
            Assert.Equal(second, outer.SelectSingleNode("file/lastname").InnerText);
        }

        [Fact]
        public void LocksEveryFileWithoutRecordFromTheNumberGiven()
        {
            string source = Path.Combine(root, "source");
            string dest = Path.Combine(root, "dest");
            Directory.CreateDirectory(dest);
            MakeFile(Path.Combine(source, "sub"), "a.jpg", "a");
            MakeFile(source, "b.txt", "b");
            int lockBeginNum = 7;

            Assert.Equal(0, DirectoryLocker.PrepareLockDictionaryWithoutRecord(source, ref lockBeginNum, dest));
            Assert.Equal(new string[] { Path.Combine(dest, "PB0007_a.jpg"), Path.Combine(dest, "PB0008_b.txt") }, SortedFiles(dest));
            Assert.Equal(9, lockBeginNum);

            Assert.Equal(0, DirectoryLocker.PrepareLockDictionaryWithoutRecord(Path.Combine(root, "none"), ref lockBeginNum, dest));
            Assert.Equal(9, lockBeginNum);
            Assert.Equal(2, Directory.GetFiles(dest).Length);
        }

        [Fact]
        public void LocksTheItemsOfOrderIniFirstInTheirOrder()
        {
            string album = Path.Combine(root, "album");
            string dest = Path.Combine(root, "dest");
            Directory.CreateDirectory(dest);
            string cover = MakeFile(album, "cover.jpg", "cover");
            MakeFile(album, "z.jpg", "z");
            MakeFile(Path.Combine(album, "day1"), "a.jpg", "a");
            MakeFile(Path.Combine(album, "day2"), "b.jpg", "b");
            File.WriteAllLines(Path.Combine(album, "order.ini"), new string[] { cover, Path.Combine(album, "day2"), Path.Combine(album, "day1") });
            int lockBeginNum = 5;

            int errors;
            using (XmlWriter writer = XmlWriter.Create(new StringBuilder()))
            {
                errors = DirectoryLocker.PrepareLockDictionary(album, writer, ref lockBeginNum, dest);
            }

            Assert.Equal(0, errors);
            Assert.Equal(new string[] { Path.Combine(dest, "PB0005_cover.jpg"), Path.Combine(dest, "PB0006_b.jpg"), Path.Combine(dest, "PB0007_a.jpg"), Path.Combine(dest, "PB0008_z.jpg") }, SortedFiles(dest));
            Assert.Equal(9, lockBeginNum);
            Assert.False(Directory.Exists(album));
        }

        [Fact]
        public void CountsAndReportsAPictureThatCannotBeMoved()
        {
            string source = Path.Combine(root, "source");
            string dest = Path.Combine(root, "missing");
            string picture = MakeFile(source, "a.jpg", "a");
            List<string> failed = new List<string>();
            DirectoryLocker.OnFailedLockFile = delegate (string sourcePath, string destPath)
            {
                failed.Add(destPath);
            };

            int errors;
            using (XmlWriter writer = XmlWriter.Create(new StringBuilder()))
            {
                errors = DirectoryLocker.PrepareLockDictionary(source, writer, dest);
            }

            Assert.Equal(1, errors);
            Assert.Equal(new string[] { Path.Combine(dest, "PB0001_a.jpg") }, failed);
            Assert.True(File.Exists(picture));
        }

        [Fact]
        public void GivesATakenNameANumberBeforeItsExtension()
        {
            string source = Path.Combine(root, "source");
            string dest = Path.Combine(root, "dest");
            string taken = MakeFile(dest, "PB0001_a.jpg", "old");
            MakeFile(dest, "PB0001_a01.jpg", "older");
            MakeFile(source, "a.jpg", "new");
            string again = Path.Combine(root, "again");
            MakeFile(again, "a.jpg", "again");
            List<string> moves = new List<string>();
            DirectoryLocker.OnLockFile = delegate (string sourcePath, string destPath)
            {
                moves.Add(destPath);
            };
            int lockBeginNum = 1;

            Assert.Equal(0, DirectoryLocker.PrepareLockDictionaryWithoutRecord(source, ref lockBeginNum, dest));
            StringBuilder record = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(record))
            {
                Assert.Equal(0, DirectoryLocker.PrepareLockDictionary(again, writer, dest));
            }

            string second = Path.Combine(dest, "PB0001_a02.jpg");
            string third = Path.Combine(dest, "PB0001_a03.jpg");
            Assert.Equal("new", File.ReadAllText(second));
            Assert.Equal("again", File.ReadAllText(third));
            Assert.Equal("old", File.ReadAllText(taken));
            Assert.Equal(new string[] { second, third }, moves);
            XmlDocument document = new XmlDocument();
            document.LoadXml(record.ToString());
            Assert.Equal(third, document.SelectSingleNode("folder/file/lastname").InnerText);
        }

        [Fact]
        public void SupportsJpegFormatsOnly()
        {
            Assert.True(DirectoryLocker.IsFormatSupported(".jpg"));
            Assert.True(DirectoryLocker.IsFormatSupported(".JPEG"));
            Assert.False(DirectoryLocker.IsFormatSupported(".png"));
        }
    }
}
