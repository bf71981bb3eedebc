using System;
using Autodesk.Revit.UI;

namespace App.Licensing
{
    /// <summary>
    /// Shows a Revit task dialog with a title, a main instruction and content.
    /// </summary>
    public static class MessageBoxHelper
    {
        /// <summary>
        /// A shows the warning icon, a the error icon.
        /// </summary>
        public enum MessageIcon
        {
            A,
            a
        }

        public static void ml(IntPtr owner, string title, string instruction, string message, MessageIcon icon)
        {
            var dialog = new TaskDialog(title)
            {
                MainInstruction = instruction,
                MainContent = message,
                MainIcon = icon == MessageIcon.A ? TaskDialogIcon.TaskDialogIconWarning : TaskDialogIcon.TaskDialogIconError
            };
            dialog.Show();
        }
    }
}
