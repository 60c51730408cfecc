/*
 * Declares the three answers to a clear prompt: cancel, clear normal chats only, or clear
 * everything.
 */
using System.Windows;
using System.Windows.Controls;
using Syderio.Models;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Modules.AiAssistant.Services.Notices;

namespace Syderio.Modules.AiAssistant.Views
{
    public enum ClearChoice { Cancel, NormalChatsOnly, Everything }

}
