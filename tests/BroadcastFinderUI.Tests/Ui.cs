/*
 * Reaches into the dialog's private fields and handlers by reflection. It keeps the test thread
 * pumping Windows messages so that dialogs, timers and searches move on while a test waits. Answer
 * timers tick only while messages are pumped, either inside WaitFor or inside a modal loop such as
 * ShowDialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BroadcastFinderUI.Tests
{
    /// <summary>Drives the dialog as a user would: its own fields and handlers, the windows it opens.</summary>
    internal static class Ui
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static T Field<T>(object o, string name)
        {
            // Looks on the object's runtime type. An unknown name makes GetField return null, and
            // GetValue then throws.
            return (T)o.GetType().GetField(name, Private).GetValue(o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            // Because GetMethod matches by name alone, an overloaded name throws
            // AmbiguousMatchException.
            return o.GetType().GetMethod(name, Private).Invoke(o, args);
        }

        /// <summary>Pumps the UI until the condition holds.</summary>
        public static void WaitFor(Func<bool> condition, int timeoutMs = 60000)
        {
            int start = Environment.TickCount;
            while (!condition())
            {
                // The TickCount difference stays right across its wraparound. DoEvents lets queued
                // handlers and timers run on this thread.
                Assert.True(Environment.TickCount - start < timeoutMs, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>Shows the browser and waits for its first search to end.</summary>
        public static EthernetStationBrowseDialog ShowSearched()
        {
            EthernetStationBrowseDialog dialog = new EthernetStationBrowseDialog(false);
            dialog.Show();
            WaitSearched(dialog);
            return dialog;
        }

        public static void WaitSearched(EthernetStationBrowseDialog dialog)
        {
            WaitFor(() => Field<Button>(dialog, "button2").Enabled);
        }

        public static ListViewItem Select(EthernetStationBrowseDialog dialog, string ip)
        {
            foreach (ListViewItem item in Field<ListView>(dialog, "listView1").Items)
                if (item.SubItems[1].Text.StartsWith(ip + " ") || item.SubItems[1].Text == ip)
                {
                    item.Selected = true;
                    return item;
                }
            throw new Exception("no station " + ip + " listed");
        }

        /// <summary>
        /// While the returned timer runs, each window that the dialog opens is handed to answer once.
        /// </summary>
        public static System.Windows.Forms.Timer Answer(Action<Form> answer)
        {
            HashSet<Form> seen = new HashSet<Form>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // OpenForms is copied first because answer may open or close forms. The browser
                // itself and hidden forms are skipped, and the seen set lets each form through
                // only once.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    if (!(form is EthernetStationBrowseDialog) && form.Visible && seen.Add(form))
                        answer(form);
            };
            timer.Start();
            // The caller owns the timer and disposes it to stop answering.
            return timer;
        }
    }
}
