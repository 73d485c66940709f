/*
 * Builds the configure dialog in code, with each control starting from the passed Settings. Only
 * the OK click copies the values back and saves them. Both buttons carry a DialogResult, so either
 * one ends ShowDialog without extra close code.
 */
using System.Windows.Forms;

namespace RetroWeatherRewind;

/// <summary>
/// The configure dialog (/c): ZIP code, Mute music and Show on all monitors. OK saves them for the
/// next start; Cancel or Esc leaves them as they were.
/// </summary>
public sealed class SettingsForm : Form
{
    public SettingsForm(Settings settings)
    {
        Text = "RetroWeather Rewind Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(320, 170);

        Label zipLabel = new() { Text = "ZIP code (blank: find my location)", Location = new Point(12, 12), AutoSize = true };
        TextBox zip = new() { Text = settings.Zip, Location = new Point(12, 34), Width = 120 };
        CheckBox muted = new() { Text = "Mute music", Checked = settings.Muted, Location = new Point(12, 66), AutoSize = true };
        CheckBox allMonitors = new() { Text = "Show on all monitors", Checked = settings.AllMonitors, Location = new Point(12, 92), AutoSize = true };
        Button ok = new() { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(152, 132) };
        Button cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(236, 132) };

        ok.Click += (_, _) =>
        {
            // Trimmed, so " 98101 " is saved as "98101".
            settings.Zip = zip.Text.Trim();
            settings.Muted = muted.Checked;
            settings.AllMonitors = allMonitors.Checked;
            // Saves to the same Settings object the dialog was given, so the caller's copy matches
            // what was stored.
            settings.Save();
        };
        // Enter acts as OK and Esc as Cancel; Cancel has no handler, so nothing is written.
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.AddRange(new Control[] { zipLabel, zip, muted, allMonitors, ok, cancel });
    }
}
