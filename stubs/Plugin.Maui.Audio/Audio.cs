// Stand-in for Plugin.Maui.Audio. Sound is a device: playing prints `[sound] <file name>` and
// records the name in AudioManager.Played, where the host and tests read it; playback ends at
// once, and a disposed player closes the stream it was made from.
namespace Plugin.Maui.Audio
{
    public interface IAudioManager
    {
        IAudioPlayer CreatePlayer(Stream audioStream);
    }

    public interface IAudioPlayer : IDisposable
    {
        event EventHandler PlaybackEnded;

        void Play();
    }

    public class AudioManager : IAudioManager
    {
        public static IAudioManager Current { get; } = new AudioManager();

        /// <summary>The file names of the sounds played, oldest first ("sound" when the stream is not a file).</summary>
        public static List<string> Played { get; } = new();

        public IAudioPlayer CreatePlayer(Stream audioStream)
            => new AudioPlayer(audioStream is FileStream file ? Path.GetFileName(file.Name) : "sound", audioStream);

        private sealed class AudioPlayer(string name, Stream audioStream) : IAudioPlayer
        {
            public event EventHandler PlaybackEnded;

            public void Play()
            {
                lock (Played)
                    Played.Add(name);
                Console.WriteLine($"[sound] {name}");
                PlaybackEnded?.Invoke(this, EventArgs.Empty);
            }

            public void Dispose() => audioStream.Dispose();
        }
    }
}
