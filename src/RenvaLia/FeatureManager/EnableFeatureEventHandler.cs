/*
 * Signature of Feature's enable event; Feature passes itself and null EventArgs.
 */
using System;

using RenvaLia.StatusMonitor;

namespace RenvaLia.FeatureManager
{
    public delegate void EnableFeatureEventHandler(object sender, EventArgs e);
}
