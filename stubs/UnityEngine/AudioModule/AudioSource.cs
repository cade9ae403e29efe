// Stand-in for Unity's AudioSource: playing a clip prints one line.
using System;
using System.Globalization;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Audio] {0} at {1} volume {2:0.##}", clip == null ? "(none)" : clip.name, position, volume));
        }
    }
}
