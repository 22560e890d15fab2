/*
 * Defines the signature for actions that receive an IUserInterface and return nothing.
 */
using System.Windows.Forms;
using Sgry.Azuki;
using Sgry.Azuki.Highlighter;

namespace Kotoli
{
	internal delegate void AzukiAction( IUserInterface ui );
}
