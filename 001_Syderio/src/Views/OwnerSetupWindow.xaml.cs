/*
 * Account menu actions: none, open profile, sign out, or sign in.
 */
using System.Windows;
using Syderio.Services.CompanyJoin;
using Syderio.Services.OwnerSetup;

namespace Syderio.Views
{
    public enum AccountAction { None, OpenProfile, SignOut, SignIn }
}
