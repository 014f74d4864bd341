// Stand-in for the Acr.UserDialogs package (NuGet does not serve it here): only the members the
// app calls. As on a phone, the platform sets UserDialogs.Instance to its own implementation.
using System;

namespace Acr.UserDialogs
{
    public interface IUserDialogs
    {
        void ShowLoading(string title = null);
        void HideLoading();
        void Prompt(PromptConfig config);
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; set; }
    }

    public class PromptConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string Placeholder { get; set; }
        public string CancelText { get; set; }
        public Action<PromptResult> OnAction { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text)
        {
            Ok = ok;
            Text = text;
        }

        public bool Ok { get; }
        public string Text { get; }
    }
}
