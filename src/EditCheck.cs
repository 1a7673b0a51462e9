// Check that opens the edit dialog on its own with a sample reminder, so
// the dialog a person meets is shown to be openable at all.
namespace Zalveno;

using System.Text.Json.Nodes;
using System.Windows.Forms;

internal static class EditCheck
{
	public static int Run()
	{
		Application.EnableVisualStyles();
		// A fixed sample row, so the dialog opens with no account and no stored reminders.
		var row = JsonNode.Parse("{\"id\":\"probe1234\",\"text\":\"buy milk\",\"due\":1795489019284,"
			+ "\"recurs\":\"none\",\"priority\":\"normal\",\"done\":false}");
		using var form = new EditReminderForm(new AppState(), row!, () => { });
		// Modal, so this returns only once the dialog is closed.
		form.ShowDialog();
		return 0;
	}
}
