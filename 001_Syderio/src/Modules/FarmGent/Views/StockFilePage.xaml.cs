/*
 * Three choices: cancel, just deliver, or deliver and add to stock.
 */
using Syderio.Modules.FarmGent.Services;
using Syderio.Services;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Syderio.Modules.FarmGent.Views
{
    public enum AddToStockChoice { Cancel, JustDeliver, AddToStock }

}
