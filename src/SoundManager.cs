/*
 * Subscribes once, in its constructor, to the session manager's PropertyChanged. On each
 * SessionActive change it reads the two option flags from statusViewModel as they stand at that
 * moment, then loads the matching WAV from the application's Sounds resources. Load or playback
 * failures go to Sentry instead of reaching the session manager's event.
 */
using System;
using System.ComponentModel;
using System.Media;
using System.Windows;
using Sentry;

namespace FenreNix
{
    /// <summary>
    /// Plays the session start or end sound when a session starts or ends, if the matching tray
    /// option is on.
    /// </summary>
    public class SoundManager
    {
        private readonly SessionManager sessionManager;

        public SoundManager(SessionManager sessionManager)
        {
            this.sessionManager = sessionManager;
            // The subscription is never removed, so the session manager's event keeps this object
            // alive for as long as the session manager lives.
            sessionManager.PropertyChanged += SessionManager_PropertyChanged;
        }

        private void SessionManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var statusViewModel = sessionManager.statusViewModel;
            // With no status view model yet, no sound plays. Because the flags are read on every
            // change, toggling an option takes effect at the next start or end.
            if (e.PropertyName != nameof(SessionManager.SessionActive) || statusViewModel == null)
            {
                return;
            }

            if (sessionManager.SessionActive && statusViewModel.SessionStartSoundEnabled)
            {
                Play("session_start.wav");
            }
            else if (!sessionManager.SessionActive && statusViewModel.SessionEndSoundEnabled)
            {
                Play("session_end.wav");
            }
        }

        private static void Play(string soundName)
        {
            try
            {
                var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Sounds/" + soundName));
                // SoundPlayer.Play plays on another thread, so the property-changed handler does
                // not wait for the sound to finish.
                new SoundPlayer(resource.Stream).Play();
            }
            catch (Exception e)
            {
                // Any failure to load or play is reported and swallowed, so a sound problem never
                // breaks the session change that raised the event.
                SentrySdk.CaptureException(e);
            }
        }
    }
}
