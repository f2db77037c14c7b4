// Stand-in for the dialog services of Maps.Plugins.Interfaces (host UI): message box dialogs that the host answers by setting the answer beforehand, and a record of what was asked.
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    public enum ButtonPreset
    {
        YesNoCancel
    }

    public enum DialogIcon
    {
        Warning
    }

    public interface IDialogFactoryService
    {
        IMessageBoxDialog CreateSimpleMessageBoxDialog(string title, string message, ButtonPreset buttons, DialogIcon icon);
    }

    public class MessageBoxDialogFactoryService : IDialogFactoryService
    {
        public IMessageBoxDialog CreateSimpleMessageBoxDialog(string title, string message, ButtonPreset buttons, DialogIcon icon)
        {
            return new MessageBoxDialog(title, message, buttons, icon);
        }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog
{
    /// <summary>The answer to a dialog; None while it has not been answered.</summary>
    public enum Result
    {
        None,
        Yes,
        Cancel
    }

    public interface IMessageBoxDialog
    {
        /// <summary>Sets <see cref="Result"/> to <see cref="Dialogs.MessageDialog.Result.Yes"/>.</summary>
        ICommand YesCommand { get; }

        /// <summary>Sets <see cref="Result"/> to <see cref="Dialogs.MessageDialog.Result.Cancel"/>.</summary>
        ICommand CancelCommand { get; }

        Result Result { get; set; }

        void AddCustomButton(string content, ICommand command, bool isDefault, bool isCancel, bool closesDialog, string toolTip, string automationId);
    }

    /// <summary>A message box that keeps what it asks; its result is set by its commands or by the dialog service.</summary>
    public class MessageBoxDialog : IMessageBoxDialog
    {
        /// <remarks>The preset buttons and the icon only matter to a real screen; this stand-in does not keep them.</remarks>
        public MessageBoxDialog(string title, string message, ButtonPreset buttonPreset, DialogIcon icon)
        {
            Title = title;
            Message = message;
            YesCommand = new ResultCommand(this, Result.Yes);
            CancelCommand = new ResultCommand(this, Result.Cancel);
        }

        public string Title { get; }

        public string Message { get; }

        public ICommand YesCommand { get; }

        public ICommand CancelCommand { get; }

        public Result Result { get; set; }

        /// <remarks>Buttons only matter to a real screen: the host answers through the dialog service.</remarks>
        public void AddCustomButton(string content, ICommand command, bool isDefault, bool isCancel, bool closesDialog, string toolTip, string automationId)
        {
        }

        private class ResultCommand : ICommand
        {
            private readonly MessageBoxDialog dialog;
            private readonly Result result;

            public ResultCommand(MessageBoxDialog dialog, Result result)
            {
                this.dialog = dialog;
                this.result = result;
            }

            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter)
            {
                dialog.Result = result;
            }
        }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public interface IDialogService
    {
        void ShowCustomDialog(IMessageBoxDialog dialog);
    }

    /// <summary>
    /// "Shows" a dialog by giving it the answer the host set in <see cref="Answer"/>, and keeps every dialog shown.
    /// </summary>
    public class AnsweringDialogService : IDialogService
    {
        /// <summary>The answer every shown dialog gets; None (not Yes) until the host sets it.</summary>
        public Result Answer { get; set; }

        public List<IMessageBoxDialog> ShownDialogs { get; } = new List<IMessageBoxDialog>();

        public void ShowCustomDialog(IMessageBoxDialog dialog)
        {
            ShownDialogs.Add(dialog);
            dialog.Result = Answer;
        }
    }
}
