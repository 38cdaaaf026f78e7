/*
 * Keeps two combo boxes in sync with the playback and capture device names stored in the services,
 * where null means the system default. Fill rebuilds both lists, and the two change methods write
 * the chosen name back. The _filling flag stops those writes while Fill itself clears items and
 * sets the selection.
 */
using System.Linq;

using Microsoft.UI.Xaml.Controls;

using BrateLin.Engine;

namespace BrateLin.App.Views;

internal sealed class AudioDevicePicker
{
    private const string Default = "Systemstandard";

    private readonly AppServices _services;
    private readonly ComboBox _playback;
    private readonly ComboBox _capture;
    private bool _filling;

    public AudioDevicePicker(AppServices services, ComboBox playback, ComboBox capture)
    {
        _services = services;
        _playback = playback;
        _capture = capture;
    }

    /// <summary>
    /// Geräteliste + gewählte Geräte. Ein abgezogenes Gerät bleibt als Zeile sichtbar, damit
    /// ein Klick ohne Änderung nichts am Pfad verstellt.
    /// </summary>
    public void Fill()
    {
        _filling = true;
        try
        {
            var alle = _services.AudioDevices();
            Fill(_playback, alle.Where(d => d.IsPlayback), _services.PlaybackDeviceName);
            Fill(_capture, alle.Where(d => d.IsCapture), _services.CaptureDeviceName);
            // With no devices at all, both boxes are disabled but still show the default row.
            _playback.IsEnabled = _capture.IsEnabled = alle.Count > 0;
        }
        finally
        {
            _filling = false;
        }
    }

    public void PlaybackChanged()
    {
        if (!_filling)
        {
            _services.PlaybackDeviceName = Selected(_playback);
        }
    }

    public void CaptureChanged()
    {
        if (!_filling)
        {
            _services.CaptureDeviceName = Selected(_capture);
        }
    }

    private static void Fill(ComboBox box, System.Collections.Generic.IEnumerable<AudioDevice> devices, string? selectedName)
    {
        box.Items.Clear();
        box.Items.Add(Default);
        // Slot 0 holds the default entry, so device rows start at 1, and index stays 0 when
        // nothing matches.
        var index = 0;
        var i = 1;
        foreach (var d in devices)
        {
            box.Items.Add(d.Name);
            if (d.Name == selectedName)
            {
                index = i;
            }
            i++;
        }
        // A stored name that no device reports is appended and selected. For example, a stored
        // Headset with only Speakers present gives the items default, Speakers, Headset (nicht
        // verbunden) and index 2.
        if (index == 0 && !string.IsNullOrEmpty(selectedName))
        {
            box.Items.Add(selectedName + " (nicht verbunden)");
            index = box.Items.Count - 1;
        }
        box.SelectedIndex = index;
    }

    private static string? Selected(ComboBox box)
    {
        var text = box.SelectedItem as string;
        if (text == null || text == Default)
        {
            return null;
        }
        const string Suffix = " (nicht verbunden)";
        // The suffix is removed so that choosing the disconnected row writes back the stored name
        // unchanged. The default row or no selection yields null.
        return text.EndsWith(Suffix, System.StringComparison.Ordinal)
            ? text[..^Suffix.Length]
            : text;
    }
}
