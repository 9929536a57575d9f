using System.IO;
using System.Linq;
using MdxCheck;
using Xunit;

namespace MapCleaner.Tests
{
    public class UpdaterTests
    {
        // 更新源替身：一个文件夹，放清单 update.txt 和新 exe
        static string Source(string version, byte[] exe, string sha1 = null)
        {
            var dir = MapMaker.Temp();
            File.WriteAllBytes(Path.Combine(dir, "new.exe"), exe);
            File.WriteAllText(Path.Combine(dir, "update.txt"), "version=" + version + "\nurl=new.exe\nsha1=" + (sha1 ?? StockIndex.Sha1(exe)) + "\n");
            return Path.Combine(dir, "update.txt");
        }

        [Fact]
        public void CheckComparesVersions()
        {
            Assert.Equal(1, Updater.CheckInteractively(Source("1.0.8", new byte[1])));
            Assert.Equal(1, Updater.CheckInteractively(Source("1.1", new byte[1])));
            Assert.Equal(0, Updater.CheckInteractively(Source("1.0.7", new byte[1])));
            Assert.Equal(0, Updater.CheckInteractively(Source("1.0.6.9", new byte[1])));
            Assert.Equal(2, Updater.CheckInteractively(Path.Combine(MapMaker.Temp(), "none.txt")));
        }

        [Fact]
        public void SelfTestAppliesOnlyAVerifiedExeAndNextStartRemovesTheOld()
        {
            var exe = Prog.Install();
            var orig = File.ReadAllBytes(exe);
            var newer = orig.Concat(new byte[] { 1, 2, 3 }).ToArray();   // 尾部多几个字节照样能跑
            string o;
            // Plain http is refused before anything is downloaded.
            Assert.Equal(2, Prog.Run(exe, out o, "--更新自测", "http://update.example/update.txt", "--apply"));
            Assert.Contains("明文 http 不安全", o);
            // Forty zeros cannot match the real hash. Nothing is written and the exe stays
            // byte-identical.
            Assert.Equal(2, Prog.Run(exe, out o, "--更新自测", Source("1.0.8", newer, new string('0', 40)), "--apply"));
            Assert.Contains("SHA-1 不符", o);
            Assert.Equal(orig, File.ReadAllBytes(exe));

            // A valid update without --apply only reports, and the exe stays unchanged.
            Assert.Equal(0, Prog.Run(exe, out o, "--更新自测", Source("1.0.8", newer)));
            Assert.Contains("没加 --apply", o);
            Assert.Equal(orig, File.ReadAllBytes(exe));

            Assert.Equal(0, Prog.Run(exe, out o, "--更新自测", Source("1.0.8", newer), "--apply"));
            // Applying replaces the exe and keeps the previous one as ".old". Any later start
            // deletes it, even one that only prints usage.
            Assert.Equal(newer, File.ReadAllBytes(exe));
            Assert.True(File.Exists(exe + ".old"));
            Prog.Run(exe, out o, "--bogus");
            Assert.False(File.Exists(exe + ".old"));
        }
    }
}
