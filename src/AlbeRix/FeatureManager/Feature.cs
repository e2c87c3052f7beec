/*
 * Holds one on/off flag and raises EnableFeatureEvent or DisableFeatureEvent whenever the flag is
 * assigned.
 */
using System;

namespace AlbeRix.FeatureManager {
    public class Feature {
        private bool isEnabled;
        public bool IsEnabled {
            get {
                return isEnabled;
            }
            // Raises an event on every assignment, even when the value does not change, so callers
            // that want change-only notifications must compare first. Handlers run synchronously
            // on the assigning thread and always receive null EventArgs.
            set {
                this.isEnabled = value;
                if (value) {
                    OnEnableFeatureEvent(null);
                } else {
                    OnDisableFeatureEvent(null);
                }
            }
        }

        public event EnableFeatureEventHandler EnableFeatureEvent;
        public event DisableFeatureEventHandler DisableFeatureEvent;

        private void OnEnableFeatureEvent(EventArgs e) {
            if(EnableFeatureEvent != null) {
                EnableFeatureEvent(this, e);
            }
        }

        private void OnDisableFeatureEvent(EventArgs e) {
            if (DisableFeatureEvent != null) {
                DisableFeatureEvent(this, e);
            }
        }
    }
}
