using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxneMex {
/// <summary>
/// MainForm's skill prompt: the skills window as a modal child of the owner, preparing each
/// chosen direction off the UI thread.
/// </summary>
public sealed class NativeSkillPrompt : ISkillPrompt {
    public void Show(IWin32Window owner) {
        using (var dialog = new SkillsDialog((id, target) => Task.Run(() => ProfilePack.Prepare(id, target))))
            dialog.ShowDialog(owner);
    }
}
}
