/*
 * An ArrayList that raises Changed after each item passed to Add is stored, with EventArgs.Empty;
 * Add is the only member overridden here.
 */
using System;
using System.Collections;

namespace _cynoza
{
    public class ListWithEvent : ArrayList
    {
        public override int Add(object value)
        {
            int ret = base.Add(value);
            OnChanged(EventArgs.Empty);
            return ret;
        }

        protected virtual void OnChanged(EventArgs e)
        {
            if (Changed != null)
            {
                Changed(this, e);
            }
        }

        public event EventHandler Changed;
    }
}
