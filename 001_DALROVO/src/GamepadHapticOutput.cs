/*
 * Starts gamepad rumble pulses and makes sure the motors are turned off again afterwards. Each
 * gamepad it touches gets an Output record. Play writes the motor speeds and sets a deadline. Tick
 * ends pulses that are past their deadline, then sends zero-speed writes up to StopAttemptCount
 * times, StopRetryInterval seconds apart, before dropping the record. Starting a pulse on one
 * gamepad begins stopping all the others. A Generation counter lets a write tell whether its
 * record was restarted while it ran, and diagnostics are limited to one report every ten seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using TelnoLio.Haptics;

namespace DALROVO
{
    internal sealed class GamepadHapticOutput
    {
        /// <summary>
        /// Example: a stop begun at t=1.0, with Tick called often enough, writes zeros at 1.0,
        /// 1.05, 1.10 and 1.15, and then the record is removed.
        /// </summary>
        internal const int StopAttemptCount = 4;
        internal const double StopRetryInterval = 0.05d;

        private readonly Action<string> diagnostic;
        private readonly List<Output> outputs = new();
        /// <summary>
        /// Negative infinity lets the first report through.
        /// </summary>
        private double nextDiagnosticTime = double.NegativeInfinity;

        internal GamepadHapticOutput(Action<string> diagnostic = null)
        {
            this.diagnostic = diagnostic;
        }

        /// <summary>
        /// True while any gamepad is still playing or still owed zero writes.
        /// </summary>
        internal bool HasWork => outputs.Count > 0;

        internal void Play(Gamepad device, HapticResolvedPulse pulse, double now)
        {
            // A gamepad that is not added to the input system is ignored.
            if (device == null || !device.added) {
                return;
            }

            foreach (Output other in outputs) {
                if (!ReferenceEquals(other.Device, device) && other.Playing) {
                    BeginStop(other, now);
                }
            }

            // Ticking before the new pulse is written sends any zero writes now due to other
            // gamepads and drops records for detached ones.
            Tick(now);

            Output output = GetOrAdd(device);
            output.Generation++;
            output.Playing = true;
            output.Deadline = now + pulse.Duration;
            // A playing record owes no stop writes; BeginStop sets the count when the deadline
            // passes or a write fails.
            output.StopsRemaining = 0;

            // If the write throws, the stop sequence starts at once.
            if (!WriteMotors(device, pulse.LowFrequencyMotor, pulse.HighFrequencyMotor, now)) {
                BeginStop(output, now);
                Tick(now);
            }
        }

        internal void StopAll(Gamepad current, double now)
        {
            // The current gamepad gets a record even if it is not tracked yet, so it is sent zeros
            // too.
            if (current != null && current.added) {
                GetOrAdd(current);
            }

            foreach (Output output in outputs) {
                BeginStop(output, now);
            }

            Tick(now);
        }

        internal void OnDeviceChange(Gamepad device, InputDeviceChange change, double now)
        {
            switch (change) {
                case InputDeviceChange.Added:
                case InputDeviceChange.Enabled:
                case InputDeviceChange.Reconnected:
                    // A gamepad that appears or comes back is zeroed, so motors left running
                    // earlier are turned off.
                    if (device.added) {
                        BeginStop(GetOrAdd(device), now);
                        Tick(now);
                    }
                    break;

                case InputDeviceChange.Disabled:
                    Output disabling = Find(device);
                    if (disabling != null) {
                        BeginStop(disabling, now);
                        Tick(now);
                    }
                    break;

                case InputDeviceChange.Removed:
                case InputDeviceChange.Disconnected:
                    // A removed or disconnected gamepad is dropped without a write.
                    Output stale = Find(device);
                    if (stale != null) {
                        Report(device, now, "device detached; reset required on reconnect");
                        outputs.Remove(stale);
                    }
                    break;
            }
        }

        internal void Tick(double now)
        {
            // Looping backwards keeps removals from skipping the next record.
            for (int index = outputs.Count - 1; index >= 0; index--) {
                Output output = outputs[index];
                if (!output.Device.added) {
                    outputs.RemoveAt(index);
                    continue;
                }

                // A pulse still inside its deadline is left alone. Once past it, the record
                // switches to stopping and falls through, so its first zero write happens in this
                // same pass.
                if (output.Playing) {
                    if (now < output.Deadline) {
                        continue;
                    }
                    BeginStop(output, now);
                }

                if (now < output.NextStopTime) {
                    continue;
                }

                // If the write ran code that restarted or re-stopped this record, for example a
                // diagnostic callback calling Play, Generation has changed and this pass leaves
                // its counters alone.
                int generation = output.Generation;
                WriteMotors(output.Device, 0f, 0f, now);
                if (generation != output.Generation) {
                    continue;
                }

                output.StopsRemaining--;
                output.NextStopTime = now + StopRetryInterval;
                // Starting from StopAttemptCount, the fourth successful pass brings the count to
                // zero and removes the record.
                if (output.StopsRemaining == 0) {
                    outputs.Remove(output);
                }
            }
        }

        private static void BeginStop(Output output, double now)
        {
            output.Generation++;
            output.Playing = false;
            output.StopsRemaining = StopAttemptCount;
            // Setting the next stop time to now makes the first zero write happen on the next Tick
            // at or after this time.
            output.NextStopTime = now;
        }

        private Output GetOrAdd(Gamepad device)
        {
            Output output = Find(device);
            if (output != null) {
                return output;
            }

            output = new Output { Device = device };
            outputs.Add(output);
            return output;
        }

        private Output Find(Gamepad device)
        {
            foreach (Output output in outputs) {
                if (ReferenceEquals(output.Device, device)) {
                    return output;
                }
            }

            return null;
        }

        private bool WriteMotors(Gamepad device, float low, float high, double now)
        {
            try {
                device.SetMotorSpeeds(low, high);
                return true;
            } catch (Exception exception) {
                Report(device, now, "motor command failed (" + exception.GetType().Name + "); bounded stop recovery");
                return false;
            }
        }

        private void Report(Gamepad device, double now, string reason)
        {
            if (diagnostic == null || now < nextDiagnosticTime) {
                return;
            }
            // One throttle covers all gamepads, so a report from one gamepad silences reports from
            // every gamepad for ten seconds.
            nextDiagnosticTime = now + 10d;
            diagnostic("[Haptics] device=" + device.deviceId + ", layout=" + device.layout + ": " + reason);
        }

        /// <summary>
        /// Device is compared by reference. Deadline and NextStopTime use the same time base as the
        /// now values passed in.
        /// </summary>
        private sealed class Output
        {
            internal Gamepad Device;
            internal double Deadline;
            internal double NextStopTime;
            internal int StopsRemaining;
            internal int Generation;
            internal bool Playing;
        }
    }
}
