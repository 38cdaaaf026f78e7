/*
 * Update download states: none, downloading, ready or failed.
 */
namespace BrateLin.Update
{
    public enum UpdateStage { Keins, LaedtHerunter, Bereit, Fehler }
}
