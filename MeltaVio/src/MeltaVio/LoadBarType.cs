/*
 * Enumerates six load-bar kinds that other code can select between.
 */
#region Using directives

using System.Windows.Forms;

#endregion

namespace MeltaVio
{
	public enum LoadBarType { Items, Percentage, Bytes, Offline, TRead, Journal };
}
