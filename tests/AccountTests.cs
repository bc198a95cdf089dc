/*
 * Jobs of the accounts page: Microsoft sign-in by device code against the sign-in stand-in (which
 * owns no game licence unless a test switches it), saved Microsoft accounts, offline nicknames,
 * and the sign-up and profile pages opened in the browser stand-in.
 */
using System;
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
    /// <summary>
    /// Each test opens its own launcher window, drives the accounts page and reads the stores back
    /// to check what was kept.
    /// </summary>
    public class AccountTests
    {
        /// <summary>
        /// A well-formed GUID; the last step of SignInEndsAtTheLicenceCheck shows that a value like
        /// "not-a-guid" is turned away with a status message.
        /// </summary>
        const string ClientId = "4a1f5c2e-7b3d-4e8f-9a60-1c2d3e4f5a6b";

        /// <summary>
        /// Clicks "Войти через Microsoft", answers the code box with OK and waits for the sign-in
        /// to end.
        /// </summary>
        static async Task<string> SignIn(LauncherForm form)
        {
            Ui.Get<TextBox>(form, "clientIdInput").Text = ClientId;
            Ui.Answer(dialog => dialog.DialogResult = DialogResult.OK);
            Ui.Click(Ui.Get<Control>(form, "accountAction"));
            // Gives the sign-in time to set authCancellation; without the delay the null check
            // below could pass before the sign-in has begun.
            await Task.Delay(300);
            // The sign-in is over once authCancellation is null again; the wait gives up after a
            // limit of 60.
            await Ui.Until(() => Ui.Get<CancellationTokenSource?>(form, "authCancellation") == null, 60);
            return Ui.Get<Label>(form, "status").Text;
        }

        [Fact]
        public void SignInEndsAtTheLicenceCheck()
        {
            Ui.Run(async () =>
            {
                var form = await Ui.Open();
                // With no licence on the account, the whole device-code flow runs and fails only
                // at the licence check; the browser log shows the device page was opened with a
                // code, and no account is saved.
                Assert.Equal("Не удалось подключить Microsoft: Этот Microsoft-аккаунт не имеет подтверждённого доступа к Minecraft Java Edition. Проверь покупку или подписку Game Pass.", await SignIn(form));
                Assert.Contains("https://login.microsoftonline.com/consumers/device?otc=", Ui.Log("FENDANIX_BROWSER_LOG"));
                Assert.Empty(AccountStore.LoadAll());

                // Cancel while the code waits for approval.
                Ui.Get<TextBox>(form, "clientIdInput").Text = ClientId;
                // The Cancel answer ends the wait for approval; authCancellation is cleared again
                // and the status reports the cancellation.
                Ui.Answer(dialog => dialog.DialogResult = DialogResult.Cancel);
                Ui.Click(Ui.Get<Control>(form, "accountAction"));
                await Ui.Until(() => Ui.Get<CancellationTokenSource?>(form, "authCancellation") == null, 30);
                Assert.Equal("Вход Microsoft отменён.", Ui.Get<Label>(form, "status").Text);

                Ui.Get<TextBox>(form, "clientIdInput").Text = "not-a-guid";
                // The status is checked right after the click with no wait, so the bad Client ID
                // is refused before any sign-in starts.
                Ui.Click(Ui.Get<Control>(form, "accountAction"));
                Assert.Equal("Нужен Microsoft OAuth Client ID.", Ui.Get<Label>(form, "status").Text);
                form.Close();
            });
        }

        [Fact]
        public void PicksRenamesAndRemovesMicrosoftAccounts()
        {
            Ui.Run(async () =>
            {
                // With this switch on, the sign-in below ends with the account added; it is
                // switched off again as soon as the sign-in is done.
                Ui.Fault("", true);
                var form = await Ui.Open();
                Assert.Equal("Microsoft-аккаунт добавлен: StubPlayer", await SignIn(form));
                Ui.Fault("", false);
                var picker = Ui.Get<ComboBox>(form, "accountPicker");
                // No alias is set yet, so the picker item shows the player name.
                Assert.Equal("StubPlayer", picker.Items.Cast<AccountListItem>().Single().ToString());

                Ui.Get<TextBox>(form, "aliasInput").Text = "Main";
                Ui.Click(Ui.Get<Control>(form, "saveAliasButton"));
                // The alias replaces the player name in the picker and is written to the account
                // store.
                Assert.Equal("Main", picker.Items.Cast<AccountListItem>().Single().ToString());
                Assert.Equal("Main", AccountStore.LoadAll().Single().LauncherAlias);

                // Going through -1 makes choosing item 0 a real selection change even though it
                // was already selected; that change is what writes AccountType "microsoft".
                picker.SelectedIndex = -1;
                picker.SelectedIndex = 0;
                Assert.Equal("microsoft", SettingsStore.Load().AccountType);

                Ui.Click(Ui.Get<Control>(form, "removeAccountButton"));
                // Removing the only account empties the picker and the store and sets the account
                // type to an empty string.
                Assert.Empty(picker.Items);
                Assert.Empty(AccountStore.LoadAll());
                Assert.Equal("", SettingsStore.Load().AccountType);
                form.Close();
            });
        }

        [Fact]
        public void AddsSelectsAndRemovesNicknames()
        {
            Ui.Run(async () =>
            {
                var form = await Ui.Open();
                // Two valid names, one too short and one that differs from a saved name only in
                // letter case.
                foreach (string name in new[] { "Alex_2", "Steve_1", "ab", "steve_1" })
                {
                    Ui.Answer(dialog => { dialog.Controls.OfType<TextBox>().Single().Text = name; dialog.DialogResult = DialogResult.OK; });
                    Ui.Click(Ui.Get<Control>(form, "addOfflineButton"));
                    // Each dialog is answered and handled before the next name is added.
                    await Task.Delay(400);
                }
                // "ab" is too short and "steve_1" selects the saved spelling.
                var picker = Ui.Get<ComboBox>(form, "personalAccountPicker");
                Assert.Equal(new[] { "Alex_2", "Steve_1" }, picker.Items.Cast<string>().ToArray());
                Assert.Equal("Steve_1", picker.SelectedItem);

                picker.SelectedIndex = 0;
                // Choosing a nickname makes it the player name and switches the account type to
                // "offline".
                Assert.Equal("Alex_2", SettingsStore.Load().PlayerName);
                Assert.Equal("offline", SettingsStore.Load().AccountType);

                Ui.Click(Ui.Get<Control>(form, "removeOfflineButton"));
                // Removing the selected Alex_2 leaves Steve_1, which becomes the player name.
                Assert.Equal(new[] { "Steve_1" }, OfflineAccountStore.LoadAll().ToArray());
                Assert.Equal("Steve_1", SettingsStore.Load().PlayerName);
                form.Close();
            });
        }

        [Fact]
        public void OpensSignUpAndProfilePages()
        {
            Ui.Run(async () =>
            {
                var form = await Ui.Open();
                Ui.Click(Ui.Get<Control>(form, "profileNameButton"));
                // The panel is expected to hold exactly one LinkLabel, the sign-up link.
                var link = Ui.Get<Control>(form, "microsoftAccountsPanel").Controls.OfType<LinkLabel>().Single();
                // OnLinkClicked is protected, so it is called by reflection with the first link to
                // raise LinkClicked as a user click would.
                typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                    .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                // Both pages must reach the browser log, the profile one from the button and the
                // sign-up one from the link.
                await Ui.Until(() => Ui.Log("FENDANIX_BROWSER_LOG").Contains("https://signup.live.com/") && Ui.Log("FENDANIX_BROWSER_LOG").Contains("https://www.minecraft.net/msaprofile"), 20);
                form.Close();
            });
        }
    }
}
