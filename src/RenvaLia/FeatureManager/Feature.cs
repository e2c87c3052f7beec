/*
 * Wraps an on/off flag and raises one of two events each time the flag is assigned.
 */
using System;

namespace RenvaLia.FeatureManager
{
    public class Feature
    {
        private bool isEnabled;

        public bool IsEnabled
        {
            get { return isEnabled; }
            // The field is stored before any handler runs, so handlers that read IsEnabled see the
            // new value. Events fire on every assignment, even when the value is unchanged; for
            // example, setting true twice raises EnableFeatureEvent twice.
            set
            {
                isEnabled = value;
                if (value)
                {
                    OnEnableFeatureEvent();
                    return;
                }

                OnDisableFeatureEvent();
            }
        }

        public event EnableFeatureEventHandler EnableFeatureEvent;
        public event DisableFeatureEventHandler DisableFeatureEvent;

        public Feature() {}

        private void OnEnableFeatureEvent(EventArgs e = null)
        {
            // Raises the event only if it has subscribers; the args are null because no caller in
            // this class passes any.
            if (EnableFeatureEvent != null)
                EnableFeatureEvent(this, e);
        }

        private void OnDisableFeatureEvent(EventArgs e = null)
        {
            if (DisableFeatureEvent != null)
                DisableFeatureEvent(this, e);
        }
    }

}
