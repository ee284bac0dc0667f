/*
 * Loads and plays the audio for one rhythm session on a shared AudioSource. The constructor starts
 * loading the main music clip and one clip per distinct result sound, and the readiness, failure
 * and reason properties report on those load tasks. Once prepared, Schedule starts the music at a
 * DSP time. Pause and Resume then move between waiting, playing and paused states through the
 * scheduled, pausedBeforeStart and timing fields. Complete stops the music and plays the preloaded
 * result sound, and Stop clears the state so later Pause and Resume calls do nothing.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace DALROVO.Rhythm.Presentation
{
    internal sealed class RhythmAudioTransport
    {
        private readonly AudioSource source;
        private readonly RhythmAudioConfig config;
        /// <summary>
        /// Created lazily by AddResultAudio, so it stays null when no visual config or no result
        /// audio is given; it holds one load task per distinct reference.
        /// </summary>
        private Dictionary<AudioReference, Task<AudioClip>> resultLoadTasks;
        /// <summary>
        /// Null when no main clip is configured; Schedule reads its Result only after IsPrepared
        /// has seen it complete with a clip.
        /// </summary>
        private readonly Task<AudioClip> loadTask;
        private bool scheduled;
        private bool pausedBeforeStart;
        /// <summary>
        /// DSP time the music is due to start; Pause compares against it to tell a waiting start
        /// from running playback.
        /// </summary>
        private double scheduledStart;
        /// <summary>
        /// Seconds still left before the start when paused early, added to the resume time.
        /// </summary>
        private double remainingBeforeStart;

        public RhythmAudioTransport(AudioSource source, RhythmAudioConfig config, RhythmVisualConfig visual)
        {
            this.source = source;
            this.config = config;
            if (config?.Clip != null)
                loadTask = config.Clip.LoadMusicAsync();
            if (visual is null)
                return;

            AddResultAudio(visual.Perfect?.Audio);
            AddResultAudio(visual.Good?.Audio);
            AddResultAudio(visual.Miss?.Audio);
        }

        /// <summary>
        /// True when there is music or result audio to load; with neither, the transport counts as
        /// prepared and never failed.
        /// </summary>
        public bool IsRequired => config?.Clip != null || resultLoadTasks?.Count > 0;

        public bool IsPrepared
        {
            get
            {
                if (!IsRequired)
                    return true;
                if (!source)
                    return false;
                // A pending task keeps this false without counting as a failure, so callers can
                // poll until every clip is loaded or HasFailed turns true.
                if (loadTask is not null && !IsLoaded(loadTask))
                    return false;
                if (resultLoadTasks is not null)
                {
                    foreach (Task<AudioClip> task in resultLoadTasks.Values)
                    {
                        if (!IsLoaded(task))
                            return false;
                    }
                }
                return true;
            }
        }

        public bool HasFailed
        {
            get
            {
                if (!IsRequired)
                    return false;
                if (!source)
                    return true;
                // A null loadTask does not match the pattern in HasLoadFailed, so a session with
                // only result audio is judged by its result tasks alone.
                if (HasLoadFailed(loadTask))
                    return true;
                if (resultLoadTasks is not null)
                {
                    foreach (Task<AudioClip> task in resultLoadTasks.Values)
                    {
                        if (HasLoadFailed(task))
                            return true;
                    }
                }
                return false;
            }
        }

        public string FailureReason
        {
            get
            {
                if (IsRequired && !source)
                    return "rhythm AudioSource is missing";
                string reason = GetFailureReason(loadTask);
                if (!string.IsNullOrEmpty(reason))
                    return reason;
                // The generic message is what a caller sees when no task has a specific reason,
                // for example while loads are still pending.
                if (resultLoadTasks is null)
                    return "audio clip could not be loaded";

                foreach (Task<AudioClip> task in resultLoadTasks.Values)
                {
                    reason = GetFailureReason(task);
                    if (!string.IsNullOrEmpty(reason))
                        return reason;
                }
                return "audio clip could not be loaded";
            }
        }

        public void Schedule(double dspStartTime)
        {
            if (config?.Clip == null || !IsPrepared || !source)
                return;
            // Stopping first drops whatever the shared source was playing or had scheduled before
            // this clip is assigned.
            source.Stop();
            source.clip = loadTask.Result;
            source.loop = false;
            // The clip's offset is added to the session volume and clamped, so 0.8 plus 0.3 plays
            // at 1.0 and 0.2 minus 0.5 plays at 0.
            source.volume = Mathf.Clamp01(config.Volume + config.Clip.VolumeOffset);
            scheduledStart = dspStartTime;
            scheduled = true;
            pausedBeforeStart = false;
            source.PlayScheduled(dspStartTime);
        }

        public void Pause(double dspTime)
        {
            if (!scheduled || !source)
                return;
            // Before the start time, the scheduled play is stopped and the remaining lead is kept:
            // scheduled at 10.0 and paused at 9.25 leaves 0.75, so resuming at 20.0 schedules the
            // start at 20.75.
            if (dspTime < scheduledStart)
            {
                remainingBeforeStart = scheduledStart - dspTime;
                pausedBeforeStart = true;
                scheduled = false;
                source.Stop();
            }
            else
            {
                // After the start, the source is paused in place and scheduled stays true, so
                // Resume takes the UnPause branch and continues from the same position.
                source.Pause();
            }
        }

        public void Resume(double dspTime)
        {
            if (!source || (!scheduled && !pausedBeforeStart))
                return;
            if (pausedBeforeStart)
            {
                scheduledStart = dspTime + remainingBeforeStart;
                scheduled = true;
                pausedBeforeStart = false;
                source.PlayScheduled(scheduledStart);
            }
            else
            {
                source.UnPause();
            }
        }

        public void Stop()
        {
            scheduled = false;
            pausedBeforeStart = false;
            if (source)
                source.Stop();
        }

        public void Complete(AudioReference resultAudio)
        {
            // Stopping first ends the music so the result sound plays alone.
            Stop();
            // Only a reference registered in the constructor and already loaded plays; anything
            // else leaves the source silent after the stop.
            if (!source || resultAudio is null || resultLoadTasks is null || !resultLoadTasks.TryGetValue(resultAudio, out Task<AudioClip> task) || !IsLoaded(task))
                return;
            // The source volume is reset so the one-shot scale alone sets loudness; an offset of
            // -0.4 plays at 0.6.
            source.volume = 1f;
            source.PlayOneShot(task.Result, Mathf.Clamp01(1f + resultAudio.VolumeOffset));
        }

        private void AddResultAudio(AudioReference reference)
        {
            if (reference is null)
                return;
            resultLoadTasks ??= new Dictionary<AudioReference, Task<AudioClip>>();
            // A reference already present, such as one shared by several grades, is not loaded
            // again.
            if (!resultLoadTasks.ContainsKey(reference))
                resultLoadTasks.Add(reference, reference.LoadMusicAsync());
        }

        /// <summary>
        /// The final check uses UnityEngine.Object's bool conversion, so a task that finished with
        /// a null or destroyed clip counts as not loaded.
        /// </summary>
        private static bool IsLoaded(Task<AudioClip> task) => task is { IsCompletedSuccessfully: true } && task.Result;
        /// <summary>
        /// A completed task that is not loaded counts as failed, whether it faulted, was canceled
        /// or finished without a clip; a null or pending task does not.
        /// </summary>
        private static bool HasLoadFailed(Task<AudioClip> task) => task is { IsCompleted: true } && !IsLoaded(task);

        private static string GetFailureReason(Task<AudioClip> task)
        {
            if (!HasLoadFailed(task))
                return null;
            // A canceled task or one that returned a null clip has no exception, so it falls back
            // to the generic message.
            return task.Exception?.GetBaseException().Message ?? "audio clip could not be loaded";
        }
    }
}
