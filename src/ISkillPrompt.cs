/*
 * Contract for any prompt that displays itself over an owner window.
 */
using System.Windows.Forms;

namespace IxneMex {
public interface ISkillPrompt { void Show(IWin32Window owner); }
}
