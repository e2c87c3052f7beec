/*
 * Signature of Feature's disable event; Feature passes itself and null EventArgs.
 */
using System;

using RenvaLia.StatusMonitor;

namespace RenvaLia.FeatureManager
{
    public delegate void DisableFeatureEventHandler(object sender, EventArgs e);
}
