/*
 * The skin job, and the rules the jobs rest on: nicknames, the Microsoft client ID, the Java
 * archive checks, Fabric library data, skin files, and version inheritance and the shared log in
 * Launch.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FendaNix.App;
using FendaNix.Core;
using FendaNix.Infrastructure;
using Xunit;

namespace FendaNix.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Writes a blank square bitmap of the given side length and format into the roaming
        /// application-data folder and returns its path. A new Bitmap starts fully transparent, so
        /// the resulting skin has no opaque pixels at all.
        /// </summary>
        static string Picture(string name, int size, ImageFormat format)
        {
            string path = Path.Combine(Ui.Config, name);
            using (var image = new Bitmap(size, size)) image.Save(path, format);
            return path;
        }

        [Fact]
        public void InstallsAndResetsTheSkinAcrossRestarts()
        {
            Ui.Run(async () =>
            {
                var form = await Ui.Open();
                // A fully transparent texture leaves the 4th arm column empty: slim arms.
                var installed = Ui.Get<SkinPreview>(form, "skinPreview");
                installed.InstallCustomSkin(Picture("slim.png", 64, ImageFormat.Png));
                // The blank 64×64 PNG is read as slim right after install, which shows the arm
                // style is taken from the pixels.
                Assert.True(installed.ArmsSlim);
                form.Close();
                // Opening a second form stands in for a restart: only what the launcher stored on
                // disk can carry over.
                form = await Ui.Open();
                var preview = Ui.Get<SkinPreview>(form, "skinPreview");
                // After the restart the custom skin is still there, but the slim flag reads false,
                // and the label below names classic arms.
                Assert.True(preview.HasCustomSkin && !preview.ArmsSlim);
                Assert.Equal("Мой скин · классические руки", Ui.Get<Label>(form, "skinNameLabel").Text);
                // The reset button is found by its caption among the skin card's direct children;
                // Single throws if there is no such button or more than one.
                Ui.Click(Ui.Get<Control>(form, "skinCard").Controls.OfType<AnimatedButton>().Single(b => b.Text == "СБРОСИТЬ"));
                Assert.True(!preview.HasCustomSkin && !preview.ArmsSlim);
                Assert.Equal("Стив · классический", Ui.Get<Label>(form, "skinNameLabel").Text);
                form.Close();
                // A SkinPreview created outside any form also sees no custom skin, so the reset is
                // stored on disk and not only shown on this form.
                Assert.False(new SkinPreview().HasCustomSkin);
            });
        }

        [Fact]
        public void RefusesSkinsThatAreNotPng64()
        {
            Ui.Run(() =>
            {
                var preview = new SkinPreview();
                // A valid skin goes in first, so the final assertion can show that each refused
                // file leaves it untouched.
                preview.InstallCustomSkin(Picture("slim.png", 64, ImageFormat.Png));
                string text = Path.Combine(Ui.Config, "text.png");
                File.WriteAllText(text, "not an image");
                // The checks are tried in this order: a real 32×32 PNG fails on size, a real 64×64
                // BMP fails on format, and a text file named .png fails because it is not an
                // image.
                Assert.Equal("Скин должен быть размером 64×64 пикселя, а этот файл 32×32.", Assert.Throws<InvalidDataException>(() => preview.InstallCustomSkin(Picture("small.png", 32, ImageFormat.Png))).Message);
                Assert.Equal("Скин должен быть в формате PNG.", Assert.Throws<InvalidDataException>(() => preview.InstallCustomSkin(Picture("skin.bmp", 64, ImageFormat.Bmp))).Message);
                Assert.Equal("Файл не является изображением PNG.", Assert.Throws<InvalidDataException>(() => preview.InstallCustomSkin(text)).Message);
                // Each rejected install throws before replacing anything, both in this instance
                // and on disk, which a new SkinPreview reads.
                Assert.True(preview.HasCustomSkin && new SkinPreview().HasCustomSkin);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void KeepsOnlyValidDistinctNicknames()
        {
            Ui.Run(() =>
            {
                Assert.True(OfflineAccountStore.IsValidName("abc") && OfflineAccountStore.IsValidName("A_23456789012345"));
                Assert.False(OfflineAccountStore.IsValidName("ab") || OfflineAccountStore.IsValidName("A_234567890123456") || OfflineAccountStore.IsValidName("Ivan Petrov") || OfflineAccountStore.IsValidName("Игрок"));
                OfflineAccountStore.SaveAll(new[] { "Steve", "steve", "ab", "Alex_2" });
                // "steve" is dropped as a case-insensitive repeat of the earlier "Steve", and "ab"
                // is dropped as invalid. The survivors keep their input order.
                Assert.Equal(new[] { "Steve", "Alex_2" }, OfflineAccountStore.LoadAll().ToArray());
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void RefusesClientIdsThatAreNotKnownGuids()
        {
            Ui.Run(async () =>
            {
                var auth = new MicrosoftAuthService();
                var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.SignInAsync("not-a-guid", _ => { }, _ => { }, CancellationToken.None));
                Assert.Equal("Укажи Microsoft OAuth Client ID в разделе «Аккаунт».", wrong.Message);
                // A well-formed random GUID gets past the format check and fails at the
                // authorization step. Only the start of the message is pinned, so any detail after
                // it is free to vary.
                var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.SignInAsync(Guid.NewGuid().ToString(), _ => { }, _ => { }, CancellationToken.None));
                Assert.StartsWith("Microsoft не выдал код авторизации.", unknown.Message);
            });
        }

        [Fact]
        public void RefusesJavaArchivesThatFailTheChecks()
        {
            Ui.Run(async () =>
            {
                // Ui.Run deleted the launcher's local folder beforehand, so any file found here
                // was written during this test.
                string runtimes = Path.Combine(Ui.Local, "FendaNix", "runtimes");
                Ui.Fault("jre-hash", false);
                var hash = await Assert.ThrowsAsync<InvalidDataException>(() => new JavaRuntimeService().InstallJava21Async(_ => { }));
                Assert.Equal("Контрольная сумма JRE не совпала. Архив удалён, установка отменена.", hash.Message);
                // After a checksum mismatch the downloaded archive must be gone, not merely left
                // unused.
                Assert.False(File.Exists(Path.Combine(runtimes, "temurin-jre21.zip")));

                Ui.Fault("jre-escape", false);
                var escape = await Assert.ThrowsAsync<InvalidDataException>(() => new JavaRuntimeService().InstallJava21Async(_ => { }));
                Assert.Equal("Архив JRE содержит небезопасный путь.", escape.Message);
                // The archive entry with an unsafe path must not be extracted anywhere into the
                // runtimes folder.
                Assert.False(File.Exists(Path.Combine(runtimes, "escaped.txt")));
            });
        }

        [Fact]
        public void RefusesFabricProfilesWithBadLibraries()
        {
            Ui.Run(async () =>
            {
                Ui.Fault("fabric-library", false);
                var fabric = new FabricService(new MinecraftService());
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => fabric.InstallFendaNixAsync("1.21.1", Ui.Game, ClientModPackage.Extract(), _ => { }));
                // The error names the offending library by its full group:name:version coordinate.
                Assert.Equal("Неверные данные зависимости Fabric: net.fabricmc:broken:1.0", error.Message);
            });
        }

        [Fact]
        public void LaunchNeedsTheInheritedBaseVersion()
        {
            // The body is moved off the UI thread with Task.Run, because Launch and WaitForExit
            // block.
            Ui.Run(() => Task.Run(() =>
            {
                string dir = Path.Combine(Ui.Game, "versions", "fabric-child");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "fabric-child.json"), "{\"id\":\"fabric-child\",\"inheritsFrom\":\"1.21.1\"}");
                var profile = new Profile { Version = "fabric-child", GameDirectory = Ui.Game, PlayerName = "Steve_1" };
                var service = new MinecraftService();
                // Ui.Run cleared the game folder, so the 1.21.1 base is missing. Assert.Throws
                // matches the exact type Exception, so a subclass would fail this check.
                Assert.Equal("Не найдена базовая Minecraft-версия для Fabric.", Assert.Throws<Exception>(() => service.Launch(profile)).Message);

                // A base with only the legacy argument string keeps it under a child whose game
                // arguments are empty, as a Fabric profile's are.
                string legacy = Path.Combine(Ui.Game, "versions", "1.12.2");
                Directory.CreateDirectory(legacy);
                File.WriteAllText(Path.Combine(legacy, "1.12.2.json"), "{\"id\":\"1.12.2\",\"mainClass\":\"net.minecraft.client.main.Main\",\"minecraftArguments\":\"--username ${auth_player_name} --version ${version_name}\"}");
                File.WriteAllText(Path.Combine(legacy, "1.12.2.jar"), "jar");
                File.WriteAllText(Path.Combine(dir, "fabric-child.json"), "{\"id\":\"fabric-child\",\"inheritsFrom\":\"1.12.2\",\"mainClass\":\"net.fabricmc.loader.impl.launch.knot.KnotClient\",\"arguments\":{\"game\":[],\"jvm\":[]}}");
                profile.JavaPath = Ui.GameStandIn;
                service.Launch(profile).WaitForExit();
                // The command line is read as one argument per line from the file named by
                // FENDANIX_GAME_LOG. It comes back empty if that file does not exist.
                string[] command = Ui.Log("FENDANIX_GAME_LOG").Split('\n');
                Assert.Contains("--username", command);
                // The main class sits directly before --username, so the base's legacy arguments
                // follow the child's main class.
                Assert.Equal("net.fabricmc.loader.impl.launch.knot.KnotClient", command[Array.IndexOf(command, "--username") - 1]);
                Assert.Equal("Steve_1", command[Array.IndexOf(command, "--username") + 1]);
                // ${version_name} resolves to the child id, not to the base 1.12.2.
                Assert.Equal("fabric-child", command[Array.IndexOf(command, "--version") + 1]);

                // Launching again while a game started earlier writes output without pause to the
                // shared log.
                profile.Version = "1.12.2"; profile.JavaPath = Path.Combine(Ui.Config, "game-output.sh");
                // The script runs `yes`, which prints output without end until it is killed.
                File.WriteAllText(profile.JavaPath, "#!/bin/sh\nexec yes\n");
                // chmod marks the script executable, so the test needs a Unix host.
                System.Diagnostics.Process.Start("chmod", "+x " + profile.JavaPath).WaitForExit();
                var writer = service.Launch(profile);
                try
                {
                    profile.JavaPath = "/bin/true";
                    // Twenty short launches must each start and exit while the writer keeps
                    // filling the shared log. A hang here ends in Ui.Run's timeout.
                    for (int i = 0; i < 20; i++) service.Launch(profile).WaitForExit();
                }
                finally { writer.Kill(); writer.WaitForExit(); }
            }));
        }
    }
}
