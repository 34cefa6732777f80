/*
 * Creates five SimpleAudioPlayer instances and loads a separate wav file into each at
 * construction, exposing them as read-only properties for callers to play.
 */
using Plugin.SimpleAudioPlayer;

namespace EvsaLio
{
    public class AudioPlayers
    {
        public ISimpleAudioPlayer Duplicate { get; private set; }

        public ISimpleAudioPlayer Error { get; private set; }

        public ISimpleAudioPlayer Scanned { get; private set; }

        public ISimpleAudioPlayer ShipmentNotOnRoute { get; private set; }

        public ISimpleAudioPlayer UnknownPart { get; private set; }

        public AudioPlayers()
        {
            Duplicate = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
            Error = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
            Scanned = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
            ShipmentNotOnRoute = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
            UnknownPart = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();

            // Loading happens once here, so every later use of a property reuses the already
            // loaded sound.
            Duplicate.Load("duplicate.wav");
            Error.Load("error.wav");
            Scanned.Load("scanned.wav");
            ShipmentNotOnRoute.Load("shipmentNotOnRoute.wav");
            UnknownPart.Load("unknownPart.wav");
        }

    }
}
