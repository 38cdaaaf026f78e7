/*
 * Checks that SipEngine.ParseAudioDevices maps the JSON device list to AudioDevice records, with
 * the input and output counts setting IsCapture and IsPlayback, and that it returns an empty list
 * for malformed JSON and for a JSON null.
 */
using BrateLin.Interop;
using Xunit;

namespace BrateLin.Tests;

public class InteropTests
{
    [Fact]
    public void AudioDeviceListParsesAndBadInputIsEmpty()
    {
        var d = SipEngine.ParseAudioDevices("""[{"id":0,"name":"Mikrofon","driver":"null","input_count":1,"output_count":0}]""");
        Assert.Equal(new BrateLin.Engine.AudioDevice(0, "Mikrofon", "null", 1, 0), Assert.Single(d));
        Assert.True(d[0].IsCapture);
        Assert.False(d[0].IsPlayback);
        Assert.Empty(SipEngine.ParseAudioDevices("{kaputt"));
        Assert.Empty(SipEngine.ParseAudioDevices("null"));
    }
}
