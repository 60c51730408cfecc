/*
 * Four application roles; Admin is zero and so is the default.
 */
using Syderio.Models;
using Syderio.Modules.Invoice.Services;
using System.Windows;
using Syderio.Shell;

namespace Syderio.Modules.Invoice.Models
{
    public enum AppRole { Admin, Finance, Pm, Staff }
}
