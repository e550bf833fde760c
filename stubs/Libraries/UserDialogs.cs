// Stand-in for Acr.UserDialogs: the dialogs the app calls. Nothing is drawn: each dialog is
// written to the console and kept in Shown; a confirmation or action sheet stays pending until a
// caller (a test, standing in for the user) answers it with Answer or Choose.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Acr.UserDialogs
{
    public enum ToastPosition { Top, Bottom }

    public class ToastConfig
    {
        public string Message { get; set; }
        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(2.5);
        public ToastPosition Position { get; set; }
        public Color? BackgroundColor { get; set; }
        public Color? MessageTextColor { get; set; }

        public ToastConfig(string message) { Message = message; }
        public ToastConfig SetDuration(int millis) { Duration = TimeSpan.FromMilliseconds(millis); return this; }
        public ToastConfig SetBackgroundColor(Color color) { BackgroundColor = color; return this; }
        public ToastConfig SetMessageTextColor(Color color) { MessageTextColor = color; return this; }
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; } = "Ok";
        public string CancelText { get; set; } = "Cancel";
        public Action<bool> OnAction { get; set; }
    }

    public class ActionSheetOption
    {
        public string Text { get; set; }
        public Action Action { get; set; }
        public ActionSheetOption(string text, Action action = null) { Text = text; Action = action; }
    }

    public class ActionSheetConfig
    {
        public string Title { get; set; }
        public IList<ActionSheetOption> Options { get; set; } = new List<ActionSheetOption>();
        public ActionSheetOption Cancel { get; set; }

        public ActionSheetConfig SetCancel(string text = null, Action action = null, string icon = null)
        {
            Cancel = new ActionSheetOption(text ?? "Cancel", action);
            return this;
        }

        public ActionSheetConfig Add(string text, Action action = null, string icon = null)
        {
            Options.Add(new ActionSheetOption(text, action));
            return this;
        }
    }

    public interface IUserDialogs
    {
        void ShowLoading(string title = null);
        void HideLoading();
        IDisposable Toast(ToastConfig config);
        IDisposable Confirm(ConfirmConfig config);
        IDisposable ActionSheet(ActionSheetConfig config);
    }

    public class UserDialogsImplementation : IUserDialogs
    {
        readonly object gate = new object();
        readonly List<string> shown = new List<string>();

        public bool IsLoading { get; private set; }
        public ConfirmConfig PendingConfirm { get; private set; }
        public ActionSheetConfig PendingActionSheet { get; private set; }

        /// <summary>
        /// Everything shown so far, oldest first, as "Toast: text", "Confirm: title | message",
        /// "ActionSheet: option, option" and "Loading: title".
        /// </summary>
        public List<string> Shown { get { lock (gate) return shown.ToList(); } }

        void Show(string text)
        {
            lock (gate) shown.Add(text);
            Console.WriteLine("[dialog] " + text);
        }

        public void ShowLoading(string title = null)
        {
            IsLoading = true;
            Show("Loading: " + title);
        }

        public void HideLoading() => IsLoading = false;

        public IDisposable Toast(ToastConfig config)
        {
            Show("Toast: " + config.Message);
            return new Closer(null);
        }

        public IDisposable Confirm(ConfirmConfig config)
        {
            PendingConfirm = config;
            Show($"Confirm: {config.Title} | {config.Message} [{config.OkText}/{config.CancelText}]");
            return new Closer(() => { if (PendingConfirm == config) PendingConfirm = null; });
        }

        public IDisposable ActionSheet(ActionSheetConfig config)
        {
            PendingActionSheet = config;
            Show("ActionSheet: " + string.Join(", ", config.Options.Select(o => o.Text)) + (config.Cancel != null ? " / " + config.Cancel.Text : ""));
            return new Closer(() => { if (PendingActionSheet == config) PendingActionSheet = null; });
        }

        /// <summary>
        /// The user taps OK (true) or Cancel (false) on the pending confirmation.
        /// </summary>
        public void Answer(bool ok)
        {
            var config = PendingConfirm ?? throw new InvalidOperationException("No confirmation is shown");
            PendingConfirm = null;
            config.OnAction?.Invoke(ok);
        }

        /// <summary>
        /// The user taps the option with this text (or the cancel button) on the pending sheet.
        /// </summary>
        public void Choose(string text)
        {
            var config = PendingActionSheet ?? throw new InvalidOperationException("No action sheet is shown");
            var option = config.Cancel?.Text == text ? config.Cancel : config.Options.FirstOrDefault(o => o.Text == text)
                ?? throw new ArgumentException("No option " + text);
            PendingActionSheet = null;
            option.Action?.Invoke();
        }

        class Closer : IDisposable
        {
            Action close;
            public Closer(Action close) { this.close = close; }
            public void Dispose() { close?.Invoke(); close = null; }
        }
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; set; }

        /// <summary>
        /// Called by the Android activity; its dialogs are shown from then on.
        /// </summary>
        public static void Init(Android.App.Activity activity)
        {
            Instance = new UserDialogsImplementation();
        }
    }
}
