namespace QC4
{
    using System.Collections.Generic;
    using System.IO;
    using System.Media;
    using System.Timers;

    /// <summary>
    /// Queues sounds and plays them on a one-second timer, so several notices arriving together are
    /// batched.
    /// </summary>
    public class SoundOutput
    {
        #region [public method]
        /// <summary>
        /// This public method is used to play a sound
        /// </summary>
        /// <param name="sound"></param>
        public void Play(SoundItem sound)
        {
            bool duplicate = false;
            lock (_sounds)
            {
                foreach (SoundItem used in _sounds)
                {
                    // A sound whose ID is already queued is skipped; once the queue is cleared the
                    // same ID can play again.
                    if (used.ID == sound.ID)duplicate = true;
                }
                if (!duplicate){
                    _sounds.Add(sound);
                    // Restarting the timer delays playback until one second after the latest added
                    // sound.
                    _player.Start();
                }
            }
        }
        #endregion
        #region [private variables]
        private System.Timers.Timer _player = new System.Timers.Timer();
        List<SoundItem> _sounds = new List<SoundItem>();
        #endregion
        #region [Constructor]
        /// <summary>
        /// Initializes the class
        /// </summary>
        public SoundOutput()
        {
            _player.Interval = 1000;
            _player.Enabled = true;
            _player.Elapsed += new ElapsedEventHandler(Player_Elapsed);
            // Timers.Timer raises Elapsed on a thread-pool thread, so this list is shared between
            // that thread and callers of Play under a lock on the list.
            _player.Start();
        }
        #endregion
        #region [private methods]
        /// <summary>
        /// This method handles the _player timer
        /// When the timer elapsed event fires the sound in the queue is played
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Player_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped so it only runs again when Play queues something new.
            _player.Stop();
            lock (_sounds)
            {
                // Checks to see if any sounds are in the queue to be played
                if (_sounds.Count > 0)
                {
                    try
                    {
                        foreach (SoundItem sound in _sounds)
                        {
                            using (MemoryStream stream = new MemoryStream(sound.Sound))
                            {
                                SoundPlayer player = new SoundPlayer(stream);
                                // Play returns at once, so with several sounds queued each new one
                                // cuts off the one before.
                                player.Load();
                                player.Play();
                            }
                        }
                        // after the sounds are played, the sound queue is cleared
                        _sounds.Clear();
                    }
                    // A sound that cannot be played is dropped with the rest of the queue.
                    catch { _sounds.Clear(); }
                }
            }
        }
        #endregion
    }
}
