/*
 * Entry of the Microsoft account picker: holds the account and shows its launcher alias, or its
 * player name when no alias is set.
 */
using FendaNix.Core;

namespace FendaNix.App
{
    sealed class AccountListItem
    {
        public MicrosoftAccount Account { get; }

        public AccountListItem(MicrosoftAccount account)
        {
            Account = account;
        }

        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(Account.LauncherAlias) ? Account.PlayerName : Account.LauncherAlias;
        }
    }
}
