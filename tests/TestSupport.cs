using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Shared helpers: temporary folders, a private Mono registry, reflection on the forms'
    /// private members, and a closer for the message boxes that a handler opens.
    /// </summary>
    static class TestSupport
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));

        static TestSupport()
        {
            // Mono keeps the machine registry where MONO_REGISTRY_PATH points; children inherit it.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public static string NewFolder(string name)
        {
            string folder = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Write(string folder, string relativePath, string text)
        {
            string path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public static object Call(object target, string method, params object[] arguments)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, arguments);
        }

        public static void Handler(object form, string method)
        {
            Call(form, method, form, EventArgs.Empty);
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        /// <summary>
        /// Runs the action while a timer closes each dialog that opens over it, answering with
        /// the given result; returns the texts of the dialogs that were closed.
        /// </summary>
        public static List<string> CloseDialogs(Action action, DialogResult answer = DialogResult.OK)
        {
            List<string> closed = new List<string>();
            HashSet<Form> before = new HashSet<Form>(Application.OpenForms.Cast<Form>());

            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (!before.Contains(form) && form.Modal)
                        {
                            FieldInfo message = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                            closed.Add(message != null ? (string)message.GetValue(form) : form.Text);
                            form.DialogResult = answer;
                        }
                    }
                };
                timer.Start();
                action();
            }

            return closed;
        }
    }
}
