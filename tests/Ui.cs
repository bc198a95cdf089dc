/*
 * Test helper: one Windows Forms thread for all tests, on which each test body runs as async code,
 * plus reflection access to the launcher's private controls, clicks, answers to modal dialogs and
 * the stand-ins' test switches.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FendaNix.App;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FendaNix.Tests
{
    static class Ui
    {
        static readonly SynchronizationContext Context;
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        public static string Config => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        public static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public static string Game => Path.Combine(Config, ".minecraft");
        /// <summary>The game stand-in built by stubs/with-stubs.sh.</summary>
        public static string GameStandIn => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/out/javaw.exe"));

        static Ui()
        {
            SynchronizationContext? context = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                context = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            Context = context!;
        }

        /// <summary>
        /// Starts from empty launcher data and runs the body on the UI thread.
        /// </summary>
        public static void Run(Func<Task> body, int seconds = 180)
        {
            foreach (string dir in new[] { Path.Combine(Config, "FendaNix"), Path.Combine(Local, "FendaNix"), Game })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Fault("", false);
            Task? task = null;
            var done = new ManualResetEventSlim();
            Context.Post(_ =>
            {
                SynchronizationContext.SetSynchronizationContext(Context);
                task = body();
                task.ContinueWith(t => done.Set());
            }, null);
            if (!done.Wait(seconds * 1000)) throw new TimeoutException("The test did not finish in " + seconds + " s.");
            task!.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Opens the launcher window and waits until the catalogue has joined the version list.
        /// </summary>
        public static async Task<LauncherForm> Open()
        {
            var form = new LauncherForm();
            form.Show();
            await Until(() => Get<ComboBox>(form, "versions").Items.Count >= 3 && Get<Control>(form, "play").Enabled);
            return form;
        }

        public static T Get<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, Private)!.GetValue(owner)!;
        }

        public static void Click(Control control)
        {
            typeof(Control).GetMethod("OnClick", Private)!.Invoke(control, new object[] { EventArgs.Empty });
        }

        public static async Task Until(Func<bool> condition, int seconds = 60)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in " + seconds + " s.");
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Waits for the launcher's status line to leave the busy state and returns its text.
        /// </summary>
        public static async Task<string> Settled(LauncherForm form, int seconds = 60)
        {
            await Task.Delay(200);
            await Until(() => Get<Control>(form, "play").Enabled, seconds);
            return Get<Label>(form, "status").Text;
        }

        /// <summary>
        /// Answers the next modal dialog (a form other than the launcher) once it is shown.
        /// </summary>
        public static void Answer(Action<Form> action)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form? dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is LauncherForm) && f.Visible);
                if (dialog == null) return;
                timer.Stop(); timer.Dispose();
                action(dialog);
            };
            timer.Start();
        }

        /// <summary>
        /// Sets the test stand-in's switches (tests/paid_services.py).
        /// </summary>
        public static void Fault(string fault, bool paid)
        {
            using (var client = new WebClient())
                client.UploadString("https://api.minecraftservices.com/tests/fault", "{\"fault\":\"" + fault + "\",\"paid\":" + (paid ? "true" : "false") + "}");
        }

        public static string Log(string variable)
        {
            string path = Environment.GetEnvironmentVariable(variable)!;
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
    }
}
