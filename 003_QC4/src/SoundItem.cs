namespace QC4
{
    /// <summary>
    /// Pairs sound data with an ID that SoundOutput uses to drop repeats while the sound is still
    /// queued.
    /// </summary>
    public class SoundItem
    {
        #region [public properties]
        public byte[] Sound
        {
            get { return _sound; }
        }
        public string ID
        {
            get { return _id; }
        }
        #endregion
        #region [private variables]
        private byte[] _sound = new byte[0];
        private string _id = "";
        #endregion
        /// <summary>
        /// This object holds the data to construct a sound to play
        /// </summary>
        /// <param name="sound"></param>
        public SoundItem(byte[] sound, string id)
        {
            // The array is stored as given, not copied.
            _sound = sound;
            _id = id;
        }
    }
}
