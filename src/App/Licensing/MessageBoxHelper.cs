using System;
using Autodesk.Revit.UI;

namespace App.Licensing
{
    /// <summary>
    /// Shows a Revit task dialog with a title, a main instruction and content.
    /// </summary>
    public static class MessageBoxHelper
    {
        public enum MessageIcon
        {
            Warning,
            Error
        }

        public static void Show(IntPtr owner, string title, string instruction, string message, MessageIcon icon)
        {
            var dialog = new TaskDialog(title)
            {
                MainInstruction = instruction,
                MainContent = message,
                MainIcon = icon == MessageIcon.Warning ? TaskDialogIcon.TaskDialogIconWarning : TaskDialogIcon.TaskDialogIconError
            };
            dialog.Show();
        }
    }
}
