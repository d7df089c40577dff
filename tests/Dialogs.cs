/*
 * Lets a test answer Windows Forms dialogs that its own actions open. Handle runs an action on the
 * calling thread while a 50 ms timer on that thread keeps handing every open form to a callback,
 * so a modal dialog that blocks the action can still be answered. AnswerMessageBoxes uses Handle
 * to record and close message boxes. Find and Button search a control tree, Click raises a
 * control's mouse handlers, and Field reads private fields, the last three through reflection
 * where needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace _Tests
{
    /// <summary>
    /// Answers the dialogs that open while a test's action runs, as a user would.
    /// </summary>
    public static class Dialogs
    {
        /// <summary>
        /// The timer is a Windows Forms timer, so Tick only runs while this thread handles
        /// messages, for example inside a modal dialog's loop or in FakeController.WaitFor; an
        /// action that never does so gets no handling.
        /// </summary>
        public static void Handle(Action pAction, Action<Form> pHandle)
        {
            var lTimer = new Timer { Interval = 50 };
            lTimer.Tick += (pSender, pE) =>
            {
                // The open forms are copied first because pHandle may close one, and OpenForms
                // must not change while it is being enumerated.
                foreach (Form lForm in Application.OpenForms.Cast<Form>().ToList())
                {
                    pHandle(lForm);
                }
            };
            lTimer.Start();
            try
            {
                pAction();
            }
            finally
            {
                // Disposing stops the timer even when pAction throws, so no later code receives
                // its ticks.
                lTimer.Dispose();
            }
        }

        /// <summary>
        /// Closes each message box with pAnswer and returns their texts, which pAction sees grow.
        /// </summary>
        public static List<string> AnswerMessageBoxes(Action<List<string>> pAction, DialogResult pAnswer = DialogResult.OK)
        {
            var lTexts = new List<string>();
            Handle(() => pAction(lTexts), pForm =>
            {
                // Forms are matched by the name of their type, and only visible ones count;
                // setting DialogResult on a modal form closes it, so the code that showed the box
                // gets pAnswer back.
                if (pForm.GetType().Name == "MessageBoxForm" && pForm.Visible)
                {
                    lTexts.Add((string)pForm.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pForm));
                    pForm.DialogResult = pAnswer;
                }
            });
            return lTexts;
        }

        /// <summary>
        /// The search is depth first: each child is tested before its own descendants, the first
        /// match in Controls order wins, and null comes back when nothing matches.
        /// </summary>
        public static T Find<T>(Control pParent, Func<T, bool> pMatch) where T : Control
        {
            foreach (Control lChild in pParent.Controls)
            {
                T lFound = lChild as T;
                if (lFound != null && pMatch(lFound))
                {
                    return lFound;
                }
                lFound = Find(lChild, pMatch);
                if (lFound != null)
                {
                    return lFound;
                }
            }
            return null;
        }

        public static Button Button(Control pParent, string pText)
        {
            return Find<Button>(pParent, pButton => pButton.Text == pText);
        }

        // a left click, as the control gets it from the mouse
        public static void Click(Control pControl)
        {
            // The mouse-down comes before the click, the order a real left click gives: one click
            // at point (1, 1).
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                           .Invoke(pControl, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0) });
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                           .Invoke(pControl, new object[] { EventArgs.Empty });
        }

        public static object Field(object pObject, string pName)
        {
            // GetField looks only at private fields declared on the runtime type; if the name is
            // not found it returns null and GetValue throws.
            return pObject.GetType().GetField(pName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pObject);
        }
    }
}
