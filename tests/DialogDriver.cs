using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace MpcObsFilmStudio.Tests
{
    /// <summary>
    /// Answers the modal windows a job opens, as a user would. A timer in the modal loop hands each
    /// newly shown topmost modal window to the next step; the step runs after the tick, so a message
    /// box that it opens gets the following step. Windows left over when the steps are used up are
    /// closed, so a test fails instead of waiting forever.
    /// </summary>
    internal sealed class DialogDriver : IDisposable
    {
        private readonly Timer timer = new Timer { Interval = 100 };
        private readonly Queue<Action<Form>> steps;
        private Form lastTop;

        /// <summary>Type names of the modal windows in the order they came up.</summary>
        public readonly List<string> Seen = new List<string>();

        public DialogDriver(params Action<Form>[] steps)
        {
            this.steps = new Queue<Action<Form>>(steps);
            timer.Tick += delegate
            {
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                if (top == lastTop) return;
                lastTop = top;
                if (top == null) return;
                Seen.Add(top.GetType().Name);
                Action<Form> step = this.steps.Count > 0 ? this.steps.Dequeue() : f => f.Close();
                top.BeginInvoke(step, top);
            };
            timer.Start();
        }

        public static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        public static void Click(Form form, string text)
        {
            All(form).OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        /// <summary>Mono's own save dialog: the full path into the file name box, then "Save".</summary>
        public static void SaveAs(Form dialog, string path)
        {
            dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle != ComboBoxStyle.DropDownList && c.Text.Length > 0).Text = path;
            Click(dialog, "Save");
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
