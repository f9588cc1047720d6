/*
 * Runs CleanerService against a temporary home folder from TempHome, so LocalApplicationData
 * points at a throwaway directory and no real cache is touched. Each test lays out files of known
 * sizes, runs one cleaning call, then checks the returned byte count, which files remain and,
 * where a LogService is attached, which messages were logged. The "Env" collection keeps these
 * tests from running at the same time as other tests that change HOME.
 */
using IxtaTia.Services;
using Xunit;

namespace IxtaTia.Tests
{
    [Collection("Env")]
    public class CleanerServiceTests
    {
        /// <summary>
        /// Writes one zero-filled file per size, even indexes into dir and odd ones into its sub
        /// folder, and returns the total so it can be compared with freed bytes; sizes 1000, 2500,
        /// 300 put f0 and f2 in dir and f1 in sub, and return 3800.
        /// </summary>
        private static long MakeFiles(string dir, params int[] sizes)
        {
            // Creating sub also creates dir, so both write targets exist before the loop.
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            for (int i = 0; i < sizes.Length; i++)
                File.WriteAllBytes(Path.Combine(dir, i % 2 == 0 ? "" : "sub", $"f{i}.tmp"), new byte[sizes[i]]);
            return sizes.Sum();
        }

        [Fact]
        public async Task CleanAsyncDeletesSelectedUserTempAndLogs()
        {
            using var home = new TempHome();
            string temp = Path.Combine(home.LocalAppData, "Temp");
            string shaders = Path.Combine(home.LocalAppData, "D3DSCache");
            long expected = MakeFiles(temp, 1000, 2500, 300);
            // The shader cache gets a file, but its category is left unselected below, so that
            // file must survive.
            MakeFiles(shaders, 700);

            var log = new LogService();
            var entries = new List<LogEntry>();
            log.OnLog += entries.Add;

            long freed = await new CleanerService(log).CleanAsync(new[]
            {
                new CleanerCategoryItem { CategoryType = CleanerCategoryType.UserTemp, Title = "Temp", IsSelected = true },
                new CleanerCategoryItem { CategoryType = CleanerCategoryType.DirectXShaderCache, Title = "Shader", IsSelected = false }
            });

            // Freed must equal the Temp total of 3800 alone: files in subfolders count, and the
            // unselected shader category adds nothing.
            Assert.Equal(expected, freed);
            Assert.Empty(Directory.GetFiles(temp, "*", SearchOption.AllDirectories));
            Assert.Single(Directory.GetFiles(shaders, "*", SearchOption.AllDirectories));
            Assert.Contains(entries, e => e.Message.Contains("[Очистка] Temp"));
            Assert.DoesNotContain(entries, e => e.Message.Contains("Shader"));
        }

        [Fact]
        public async Task CleanAsyncWithFilePatternKeepsOtherFilesAndSubfolders()
        {
            using var home = new TempHome();
            // На Linux Microsoft\Windows\Explorer — одна папка с обратными слешами в имени
            string explorer = Path.Combine(home.LocalAppData, "Microsoft\\Windows\\Explorer");
            string other = Path.Combine(explorer, "other");
            Directory.CreateDirectory(other);
            File.WriteAllBytes(Path.Combine(explorer, "thumbcache_256.db"), new byte[1200]);
            File.WriteAllBytes(Path.Combine(explorer, "iconcache_16.db"), new byte[50]);
            File.WriteAllBytes(Path.Combine(other, "keep.txt"), new byte[70]);

            long freed = await new CleanerService(new LogService()).CleanAsync(new[]
            {
                new CleanerCategoryItem { CategoryType = CleanerCategoryType.ThumbnailCache, Title = "Эскизы", IsSelected = true }
            });

            Assert.Equal(1200, freed);
            Assert.False(File.Exists(Path.Combine(explorer, "thumbcache_256.db")));
            Assert.True(File.Exists(Path.Combine(explorer, "iconcache_16.db")));
            Assert.True(File.Exists(Path.Combine(other, "keep.txt")));
        }

        [Fact]
        public async Task CleanShaderCacheAsyncEmptiesD3DSCache()
        {
            using var home = new TempHome();
            string shaders = Path.Combine(home.LocalAppData, "D3DSCache");
            long expected = MakeFiles(shaders, 4096, 10);

            var log = new LogService();
            var entries = new List<LogEntry>();
            log.OnLog += entries.Add;

            // Needs no category list and must still clear the shader folder, subfolder included.
            long freed = await new CleanerService(log).CleanShaderCacheAsync();

            Assert.Equal(expected, freed);
            Assert.Empty(Directory.GetFiles(shaders, "*", SearchOption.AllDirectories));
            Assert.Contains(entries, e => e.Level == LogLevel.Success && e.Message.Contains("Shader Cache"));
        }
    }
}
