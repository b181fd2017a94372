using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace PyxisTests
{
    /// <summary>
    /// Answers the dialogs that the code under test opens on this thread: a Windows Forms timer
    /// ticks inside their modal loops and posts each newly opened form to the answer once (posted,
    /// so that a dialog the answer opens is answered too). A failed answer closes its form and is
    /// thrown again on Dispose.
    /// </summary>
    public sealed class DialogAnswerer : IDisposable
    {
        private readonly Timer timer = new Timer { Interval = 200 };
        private readonly HashSet<Form> answered = new HashSet<Form>();
        private Exception failure;

        public DialogAnswerer(Action<Form> answer)
        {
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    if (form.Visible && answered.Add(form))
                        form.BeginInvoke(new Action(() =>
                        {
                            try { answer(form); }
                            catch (Exception ex)
                            {
                                failure = failure ?? ex;
                                form.Close();
                            }
                        }));
            };
            timer.Start();
        }

        public void Dispose()
        {
            timer.Dispose();
            if (failure != null)
                throw failure;
        }

        public static T Get<T>(object owner, string field)
        {
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(owner);
        }

        public static void Click(Form form, string button)
        {
            Get<Button>(form, button).PerformClick();
        }
    }
}
