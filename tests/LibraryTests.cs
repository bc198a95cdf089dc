/*
 * Jobs of the library, install, launch, settings, Java and mods pages, driven through the
 * launcher window against the stand-ins.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using FendaNix.App;
using FendaNix.Core;
using FendaNix.Infrastructure;
using Xunit;

namespace FendaNix.Tests
{
    /// <summary>
    /// Every test drives the launcher window and then checks the files written under Ui.Game and
    /// the saved settings.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// Ends on either a success or a failure status, so a failed install returns at once and
        /// the caller's own assertions report it.
        /// </summary>
        static async Task<LauncherForm> InstallClient()
        {
            var form = await Ui.Open();
            Ui.Click(Ui.Get<Control>(form, "installClient"));
            await Ui.Until(() => Ui.Get<Label>(form, "status").Text.StartsWith("FendaNix Client установлен") || Ui.Get<Label>(form, "status").Text.StartsWith("Не удалось"), 90);
            return form;
        }

        [Fact]
        public void WindowSwitchesPagesAndListsVersions()
        {
            Ui.Run(async () =>
            {
                // A folder holding only a json with an id and a jar is enough for the version to
                // be listed as installed.
                string local = Path.Combine(Ui.Game, "versions", "local-1");
                Directory.CreateDirectory(local);
                File.WriteAllText(Path.Combine(local, "local-1.json"), "{\"id\":\"local-1\"}");
                File.WriteAllText(Path.Combine(local, "local-1.jar"), "jar");
                var form = await Ui.Open();
                var versions = Ui.Get<ComboBox>(form, "versions");
                var items = versions.Items.Cast<VersionInfo>().ToList();
                Assert.Contains(items, v => v.Id == "local-1" && v.Installed);
                Assert.Contains(items, v => v.Id == "1.21.1" && v.Type == "release");
                Assert.Contains(items, v => v.Id == "24w14a" && v.Type == "snapshot");

                // Clicking a tile selects the matching VersionInfo in the versions box and marks
                // that tile.
                var tile = Ui.Get<FlowLayoutPanel>(form, "versionTiles").Controls.OfType<VersionTile>().First(t => t.Info.Id == "1.21.1");
                Ui.Click(tile);
                Assert.Equal("1.21.1", ((VersionInfo)versions.SelectedItem).Id);
                Assert.True(tile.Selected);

                // The two arrays are parallel: tab i opens card i.
                string[] tabs = { "homeTab", "accountTab", "settingsTab", "skinTab", "modsTab" };
                string[] cards = { "playCard", "accountCard", "settingsCard", "skinCard", "modsCard" };
                // The order 1, 2, 3, 4, 0 opens every page once and ends back at the first one.
                foreach (int page in new[] { 1, 2, 3, 4, 0 })
                {
                    Ui.Click(Ui.Get<NavigationTab>(form, tabs[page]));
                    // The visibility checks run only after the slide has ended and the transition
                    // layer field is cleared.
                    await Ui.Until(() => Ui.Get<PageTransitionLayer?>(form, "pageTransitionLayer") == null);
                    for (int i = 0; i < 5; i++)
                    {
                        // Exactly one card is visible and exactly one tab is active, and they
                        // belong to the same page.
                        Assert.Equal(i == page, Ui.Get<Control>(form, cards[i]).Visible);
                        Assert.Equal(i == page, Ui.Get<NavigationTab>(form, tabs[i]).Active);
                    }
                }
                form.Close();
            });
        }

        [Fact]
        public void InstallsTheSelectedVersion()
        {
            Ui.Run(async () =>
            {
                var form = await Ui.Open();
                Ui.Get<ComboBox>(form, "versions").SelectedItem = Ui.Get<ComboBox>(form, "versions").Items.Cast<VersionInfo>().First(v => v.Id == "1.20.6");
                Ui.Click(Ui.Get<Control>(form, "install"));
                Assert.Equal("Версия установлена.", await Ui.Settled(form));
                string dir = Path.Combine(Ui.Game, "versions", "1.20.6");
                Assert.True(File.Exists(Path.Combine(dir, "1.20.6.json")));
                Assert.True(File.Exists(Path.Combine(dir, "1.20.6.jar")));
                // Natives are unpacked into the version folder, and META-INF is not copied with
                // them.
                Assert.True(File.Exists(Path.Combine(dir, "natives", "glfw.dll")));
                Assert.False(Directory.Exists(Path.Combine(dir, "natives", "META-INF")));
                Assert.True(File.Exists(Path.Combine(Ui.Game, "libraries", "com", "mojang", "brigadier", "1.2.9", "brigadier-1.2.9.jar")));
                // The com/apple check shows that not every listed library is fetched.
                Assert.False(Directory.Exists(Path.Combine(Ui.Game, "libraries", "com", "apple")));
                // The asset objects are counted exactly, so an extra or a missing object fails the
                // test.
                Assert.Equal(3, Directory.GetFiles(Path.Combine(Ui.Game, "assets", "objects"), "*", SearchOption.AllDirectories).Length);
                // A finished install also makes that version the saved one.
                Assert.Equal("1.20.6", SettingsStore.Load().Version);
                form.Close();
            });
        }

        [Fact]
        public void InstallsFabricAndTheClientMod()
        {
            Ui.Run(async () =>
            {
                var form = await InstallClient();
                // The client install ends by choosing the Fabric loader version built on 1.21.1.
                Assert.Equal("FendaNix Client установлен. Выбрана версия fabric-loader-0.16.5-1.21.1.", Ui.Get<Label>(form, "status").Text);
                Assert.True(File.Exists(Path.Combine(Ui.Game, "versions", "fabric-loader-0.16.5-1.21.1", "fabric-loader-0.16.5-1.21.1.json")));
                Assert.True(File.Exists(Path.Combine(Ui.Game, "libraries", "net", "fabricmc", "fabric-loader", "0.16.5", "fabric-loader-0.16.5.jar")));
                // The mod jar is a zip archive; its fabric.mod.json has to carry the client's id.
                using (var jar = ZipFile.OpenRead(Path.Combine(Ui.Game, "mods", "fendanix-client.jar")))
                using (var reader = new StreamReader(jar.GetEntry("fabric.mod.json")!.Open()))
                    Assert.Contains("\"id\": \"fendanix-client\"", reader.ReadToEnd());
                form.Close();
            });
        }

        [Fact]
        public void LaunchesOfflineAndCountsPlayTime()
        {
            Ui.Run(async () =>
            {
                // The nickname is saved before the window opens, so the launch uses it as the
                // player name.
                OfflineAccountStore.SaveAll(new[] { "Steve_1" });
                var form = await Ui.Open();
                // Points the Java path at Ui.GameStandIn, so the launch runs that program and its
                // arguments can be read from the game log.
                Ui.Get<TextBox>(form, "java").Text = Ui.GameStandIn;
                Ui.Click(Ui.Get<Control>(form, "play"));
                // Waits both for the play button to be enabled again and for at least 3 seconds of
                // play time to be recorded.
                await Ui.Until(() => Ui.Get<Control>(form, "play").Enabled && GameTimeStore.LoadTicks() >= TimeSpan.FromSeconds(3).Ticks, 120);
                // The game stand-in has no window under Mono, so the launcher's own wait ends; the
                // Exited handler's report may reach the UI thread before or after that.
                Assert.Matches("^Не удалось запустить: Minecraft закрылся до появления игрового окна|^Minecraft завершил работу\\.$", Ui.Get<Label>(form, "status").Text);
                // The log holds one argument per line, so each value is found next to its flag
                // with Array.IndexOf.
                string[] command = Ui.Log("FENDANIX_GAME_LOG").Split('\n');
                // The main class comes right before the first game argument, --username.
                Assert.Equal("net.fabricmc.loader.impl.launch.knot.KnotClient", command[Array.IndexOf(command, "--username") - 1]);
                Assert.Equal("Steve_1", command[Array.IndexOf(command, "--username") + 1]);
                Assert.Equal("fabric-loader-0.16.5-1.21.1", command[Array.IndexOf(command, "--version") + 1]);
                Assert.Equal("1.21.1", command[Array.IndexOf(command, "--assetIndex") + 1]);
                string classpath = command[Array.IndexOf(command, "-cp") + 1];
                Assert.Contains("brigadier-1.2.9.jar", classpath);
                Assert.Contains("fabric-loader-0.16.5.jar", classpath);
                // The vanilla 1.21.1 jar is the last entry on the class path.
                Assert.EndsWith(Path.Combine("1.21.1", "1.21.1.jar"), classpath);
                Assert.DoesNotContain("--demo", command);
                // Compared as one whole argument, spaces included.
                Assert.Contains("-DFabricMcEmu= net.minecraft.client.main.Main ", command);
                form.Close();
                // A new window shows a nonzero total time, so the played time was kept in the
                // store.
                var again = await Ui.Open();
                Assert.NotEqual("Всего: 00:00:00", Ui.Get<Label>(again, "gameModeHint").Text);
                again.Close();
            });
        }

        [Fact]
        public void SavesSettings()
        {
            Ui.Run(async () =>
            {
                var form = await Ui.Open();
                string folder = Path.Combine(Ui.Config, "other-game");
                Ui.Get<TextBox>(form, "folder").Text = folder;
                Ui.Get<TextBox>(form, "java").Text = "/opt/java/bin/java";
                Ui.Get<NumericUpDown>(form, "ram").Value = 1024;
                // The button is found by its text among the card's own AnimatedButton children;
                // the settings are read back at once, so the save finishes within the click.
                Ui.Click(Ui.Get<Control>(form, "settingsCard").Controls.OfType<AnimatedButton>().First(b => b.Text == "Сохранить настройки"));
                var saved = SettingsStore.Load();
                Assert.Equal(folder, saved.GameDirectory);
                Assert.Equal("/opt/java/bin/java", saved.JavaPath);
                Assert.Equal(1024, saved.RamMb);
                form.Close();
            });
        }

        [Fact]
        public void InstallsJava21()
        {
            Ui.Run(async () =>
            {
                var form = await Ui.Open();
                Ui.Click(Ui.Get<Control>(form, "installJavaButton"));
                Assert.Equal("Java 21 установлена и выбрана для Minecraft.", await Ui.Settled(form));
                string java = Ui.Get<TextBox>(form, "java").Text;
                Assert.True(File.Exists(java));
                // The path points at javaw.exe inside the unpacked jdk-21-jre folder.
                Assert.EndsWith(Path.Combine("jdk-21-jre", "bin", "javaw.exe"), java);
                Assert.Equal(java, SettingsStore.Load().JavaPath);
                // The downloaded archive is deleted once it has been unpacked.
                Assert.False(File.Exists(Path.Combine(Ui.Local, "FendaNix", "runtimes", "temurin-jre21.zip")));
                form.Close();
            });
        }

        [Fact]
        public void SearchesAndInstallsModsWithDependencies()
        {
            Ui.Run(async () =>
            {
                var form = await InstallClient();
                // Waits for the search that follows the install: while it runs the search button is
                // disabled, and once it has ended the tab does not search again.
                await Ui.Until(() => Ui.Get<Label>(form, "modsStatus").Text.StartsWith("Найдено модов: 4"));
                // The mods tab is opened only after that first search has ended.
                Ui.Click(Ui.Get<NavigationTab>(form, "modsTab"));
                var results = Ui.Get<FlowLayoutPanel>(form, "modResults");
                Ui.Get<TextBox>(form, "modSearch").Text = "map";
                Ui.Click(Ui.Get<Control>(form, "searchModsButton"));
                // The "map" query leaves one result; an empty query brings back all four.
                await Ui.Until(() => Ui.Get<Label>(form, "modsStatus").Text.StartsWith("Найдено модов: 1"));
                Ui.Get<TextBox>(form, "modSearch").Text = "";
                Ui.Click(Ui.Get<Control>(form, "searchModsButton"));
                await Ui.Until(() => Ui.Get<Label>(form, "modsStatus").Text.StartsWith("Найдено модов: 4"));
                // Each result card's first child holds the mod name.
                Assert.Equal("Quick Map", results.Controls[0].Controls[0].Text);

                // Each result card holds a single AnimatedButton, the install button.
                Ui.Click(results.Controls[0].Controls.OfType<AnimatedButton>().Single());
                await Ui.Until(() => Ui.Get<Label>(form, "modsStatus").Text.Contains("установлен"));
                Assert.Equal("Quick Map установлен вместе с зависимостями.", Ui.Get<Label>(form, "modsStatus").Text);
                Assert.True(File.Exists(Path.Combine(Ui.Game, "mods", "quick-map-1.0.0.jar")));
                // The dependency core-lib is installed next to Quick Map.
                Assert.True(File.Exists(Path.Combine(Ui.Game, "mods", "core-lib-1.0.0.jar")));

                // A served file whose bytes do not match its SHA-1 is refused and removed.
                var broken = results.Controls.Cast<Control>().First(c => c.Controls[0].Text == "Broken Hash");
                Ui.Click(broken.Controls.OfType<AnimatedButton>().Single());
                await Ui.Until(() => Ui.Get<Label>(form, "modsStatus").Text.StartsWith("Не удалось установить"));
                Assert.Contains("Проверка целостности файла broken-hash-1.0.0.jar не прошла.", Ui.Get<Label>(form, "modsStatus").Text);
                // No broken-hash file is left behind in the mods folder.
                Assert.Empty(Directory.GetFiles(Path.Combine(Ui.Game, "mods"), "broken-hash*"));
                form.Close();
            });
        }
    }
}
