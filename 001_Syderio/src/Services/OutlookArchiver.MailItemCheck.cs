/*
 * Tests whether an Outlook item is mail by reading its Class property late-bound.
 */
using System;
using Microsoft.Win32;

namespace Syderio.Services;

public partial class OutlookArchiver : IDisposable
{
    private static bool IsMailItem(object item)
    {
        // If reading Class throws, the item is treated as mail.
        try { return (int)((dynamic)item).Class == 43; } // Outlook.OlObjectClass.olMail
        catch { return true; }
    }
}
