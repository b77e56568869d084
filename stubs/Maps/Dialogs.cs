// Stand-in for the MAPS host's dialogs: messages, progress and content dialogs are printed to a text writer,
// and Yes/No answers are read from a text reader that the host gives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Input;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;
using Rendario.Applications.Perseus.Base.Interfaces;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    public static class MessageDialog
    {
        public enum ButtonPreset
        {
            Ok,
            YesNo,
        }

        public enum DialogIcon
        {
            None,
            Question,
            Warning,
            Error,
        }

        public enum Result
        {
            Ok,
            Yes,
            No,
        }
    }

    public interface IDialogViewModel : IDisposable
    {
        string Caption { get; }
        bool IsModal { get; set; }
        bool IsSynchronous { get; set; }
        bool AllowClosing { get; set; }

        void ShowDialog();
        void Close();
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents
{
    public interface IProgressContentViewModel
    {
        string Caption { get; set; }
        string Description { get; set; }
        double Progress { get; set; }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog
{
    public class DialogButton
    {
        public bool IsEnabled { get; set; } = true;
    }

    public interface IProgressDialogViewModel<out T> : IDialogViewModel where T : IProgressContentViewModel
    {
        T Content { get; }
        bool IsCancelVisible { get; set; }
        DialogButton CancelButton { get; }
        ICommand CancelCommand { get; }
        CancellationToken CancellationToken { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    public interface IDialogFactoryService
    {
        IProgressDialogViewModel<IProgressContentViewModel> CreateProgressDialog(string title, string caption);
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public interface IDialogService
    {
        MessageDialog.Result ShowMessage(string caption, string message,
            MessageDialog.ButtonPreset buttons = MessageDialog.ButtonPreset.Ok,
            MessageDialog.DialogIcon icon = MessageDialog.DialogIcon.None);

        void ShowUnexpectedError(string message, Exception exception, bool showDetails);

        void ShowCustomContentDialog(string caption, object content);
    }
}

namespace Maps.Plugins.Views
{
    public class DialogService : IDialogService, IDialogFactoryService
    {
        private readonly TextWriter output;
        private readonly TextReader answers;

        public DialogService(TextWriter output, TextReader answers)
        {
            this.output = output;
            this.answers = answers;
        }

        public List<IDialogViewModel> OpenDialogs { get; } = new List<IDialogViewModel>();

        public MessageDialog.Result ShowMessage(string caption, string message,
            MessageDialog.ButtonPreset buttons = MessageDialog.ButtonPreset.Ok,
            MessageDialog.DialogIcon icon = MessageDialog.DialogIcon.None)
        {
            Print($"[{caption}] {message}");
            if (buttons == MessageDialog.ButtonPreset.Ok)
            {
                return MessageDialog.Result.Ok;
            }

            output.Write("(yes/no) ");
            var answer = answers.ReadLine()?.Trim().ToLowerInvariant();
            return answer == "y" || answer == "yes" ? MessageDialog.Result.Yes : MessageDialog.Result.No;
        }

        public void ShowUnexpectedError(string message, Exception exception, bool showDetails) =>
            Print($"[Error] {message} {(showDetails ? exception.Message : "")}");

        public void ShowCustomContentDialog(string caption, object content) =>
            new CustomContentDialogViewModel<object>(caption, content).ShowDialog();

        public IProgressDialogViewModel<IProgressContentViewModel> CreateProgressDialog(string title, string caption) =>
            new ProgressDialogViewModel(title, caption);

        public void Print(string text)
        {
            lock (output)
            {
                output.WriteLine(text);
            }
        }
    }
}

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs
{
    public class DialogViewModel : IDialogViewModel
    {
        public DialogViewModel(string caption) => Caption = caption;

        public string Caption { get; }
        public bool IsModal { get; set; }
        public bool IsSynchronous { get; set; }
        public bool AllowClosing { get; set; } = true;

        protected static Maps.Plugins.Views.DialogService Host => MapsServices.GetService<Maps.Plugins.Views.DialogService>();

        public virtual void ShowDialog()
        {
            lock (Host.OpenDialogs)
            {
                Host.OpenDialogs.Add(this);
            }
            Host.Print($"[{Caption}] opened");
        }

        public virtual void Close()
        {
            lock (Host.OpenDialogs)
            {
                if (!Host.OpenDialogs.Remove(this))
                {
                    return;
                }
            }
            Host.Print($"[{Caption}] closed");
        }

        public void Dispose() => Close();
    }

    /// <summary>A dialog showing a view-model; it stays open until closed or until its IClosing content raises Closing.</summary>
    public class CustomContentDialogViewModel<T> : DialogViewModel
    {
        public CustomContentDialogViewModel(string caption, T content) : base(caption) => Content = content;

        public T Content { get; }

        public override void ShowDialog()
        {
            base.ShowDialog();
            if (Content is IClosing closing)
            {
                closing.Closing += Content_Closing;
            }
        }

        public override void Close()
        {
            if (Content is IClosing closing)
            {
                closing.Closing -= Content_Closing;
            }
            base.Close();
        }

        private void Content_Closing(object sender, EventArgs e)
        {
            Close();
            ((IClosing)Content).SetClosed();
        }
    }

    public class ProgressDialogViewModel : DialogViewModel, IProgressDialogViewModel<IProgressContentViewModel>
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        public ProgressDialogViewModel(string title, string caption) : base(title)
        {
            Content = new ProgressContentViewModel(title) { Caption = caption };
            CancelCommand = new MapsCommand(_ => cancellation.Cancel(), () => CancelButton.IsEnabled, nameof(CancelCommand));
        }

        public IProgressContentViewModel Content { get; }
        public bool IsCancelVisible { get; set; }
        public DialogButton CancelButton { get; } = new DialogButton();
        public ICommand CancelCommand { get; }
        public CancellationToken CancellationToken => cancellation.Token;
    }

    public class ProgressContentViewModel : IProgressContentViewModel
    {
        private readonly string title;
        private string caption;
        private string description;

        public ProgressContentViewModel(string title) => this.title = title;

        public double Progress { get; set; }

        public string Caption
        {
            get => caption;
            set => Show(caption = value);
        }

        public string Description
        {
            get => description;
            set => Show(description = value);
        }

        private void Show(string text) => MapsServices.GetService<Maps.Plugins.Views.DialogService>().Print($"[{title}] {text} ({Progress:0}%)");
    }
}
