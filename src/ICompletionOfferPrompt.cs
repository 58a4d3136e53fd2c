/*
 * Contract for a prompt that shows itself over an owner window.
 */
using System.Windows.Forms;

namespace IxneMex {
internal interface ICompletionOfferPrompt {
    void Show(IWin32Window owner);
}
}
