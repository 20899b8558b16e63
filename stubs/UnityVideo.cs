// Stand-in for UnityEngine.Video (the engine can't be had here): a video clip with its length and a player
// that holds what it plays.
namespace UnityEngine.Video
{
    public class VideoClip : Object
    {
        public double length;
    }

    public class VideoPlayer : Behaviour
    {
        public VideoClip clip;
        public double time;
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;

        public void Stop()
        {
            isPlaying = false;
            time = 0;
        }
    }
}
