using Xunit;

namespace IxtaTia.Tests
{
    // Тесты, которые меняют HOME (папку LocalApplicationData), идут по одному
    [CollectionDefinition("Env", DisableParallelization = true)]
    public class EnvCollection { }

    /// <summary>
    /// Временная домашняя папка: на Linux LocalApplicationData = $HOME/.local/share.
    /// </summary>
    public sealed class TempHome : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the values from before
        /// the swap, and Dispose restores them.
        /// </summary>
        private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
        private readonly string? _oldXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public string Path { get; } = Directory.CreateTempSubdirectory("ixtatia-home-").FullName;

        /// <summary>
        /// Read on each access, so it is only correct while this instance's HOME is in effect.
        /// </summary>
        public string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public TempHome()
        {
            Environment.SetEnvironmentVariable("HOME", Path);
            // Cleared so LocalApplicationData is derived from the new HOME, not from an inherited
            // override.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            // Без существующей папки GetFolderPath на Linux вернет пустую строку
            Directory.CreateDirectory(System.IO.Path.Combine(Path, ".local", "share"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HOME", _oldHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldXdg);
            // The recursive delete removes everything the test wrote under the fake home.
            Directory.Delete(Path, true);
        }
    }
}
