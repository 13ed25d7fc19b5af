/*
 * Wraps the shared G-effects simulation for one crew member, adding an on/off switch, optional
 * input smoothing and a buffer that folds many short force samples into one time-weighted step.
 * AddPendingInput fills the buffer, and TryTakePending empties it as a single averaged sample
 * whose shape matches the arguments of Update. Update runs the base simulation under a lock and
 * stamps the time it ran. Reset and CreateDiagnosticDump take the same lock, and the stamp lets
 * the diagnostics tell live members from stale ones.
 */
using System;
using System.Threading;
using GEffectsLogic;
using GEffectsLogic.Logging;

namespace KSAGEffects
{
    public class KSAGEffectsLogicInstance : GEffectsLogicInstance, IDisposable
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<string, KSAGEffectsLogicInstance> _namedInstances = new();

        private long _lastUpdateTickCount;
        private readonly object _stateLock = new();
        private volatile bool _enabled = true;
        private double _pendingDt;
        private double _pendingGxDt;
        private double _pendingGyDt;
        private double _pendingGzDt;
        /// <summary>
        /// Time constant of the exponential filter: after 0.4 s of accumulated dt, a step change in
        /// input has been followed by about 63% of its size.
        /// </summary>
        private const double InputSmoothingTauSeconds = 0.4;
        private double _smoothGx;
        private double _smoothGy;
        private double _smoothGz;
        private bool _hasSmoothingState;

        public static System.Runtime.CompilerServices.ConditionalWeakTable<string, KSAGEffectsLogicInstance> NamedInstances => _namedInstances;

        public string KittenId { get; private set; }
        internal string VesselId { get; private set; }
        public long LastUpdateTickCount => Interlocked.Read(ref _lastUpdateTickCount);
        public bool IsUpdateRecent
        {
            get
            {
                // Zero means never updated or just reset; otherwise the instance counts as live
                // while its last Update was at most 5000 ms ago.
                long updated = LastUpdateTickCount;
                return updated != 0 && Environment.TickCount64 - updated <= 5000;
            }
        }

        public bool Enabled { get => _enabled; set => _enabled = value; }
        /// <summary>
        /// Physiology also needs the per-vessel check to pass, while visual effects follow only the
        /// instance switch.
        /// </summary>
        public bool PhysiologyEnabled => Enabled && KSAGEffects.ArePhysiologicalEffectsEnabled(VesselId);
        public bool VisualEffectsEnabled => Enabled;

        public KSAGEffectsLogicInstance(string kittenId) : base(null, null)
        {
            KittenId = kittenId;
        }

        internal void SetVesselId(string vesselId)
        {
            VesselId = vesselId;
        }

        internal void AddPendingInput(double dt, double gx, double gy, double gz, string vesselId, bool smoothInputs = false)
        {
            // The vessel id is refreshed on every sample before the check, so the per-vessel gate
            // uses the current vessel; while gated, buffered input is dropped rather than kept for
            // later.
            VesselId = vesselId;
            if (!PhysiologyEnabled)
            {
                ClearPendingInput();
                return;
            }

            if (smoothInputs)
            {
                if (_hasSmoothingState)
                {
                    // Example: with dt = 0.02, alpha = 1 - e^-0.05 ≈ 0.049, so a smoothed value at
                    // 0 facing an input of 5 moves to about 0.24 on this sample.
                    double alpha = 1.0 - Math.Exp(-dt / InputSmoothingTauSeconds);
                    _smoothGx += (gx - _smoothGx) * alpha;
                    _smoothGy += (gy - _smoothGy) * alpha;
                    _smoothGz += (gz - _smoothGz) * alpha;
                }
                else
                {
                    // The first sample seeds the filter directly instead of ramping up from zero;
                    // this seed is not cleared by ClearPendingInput or Reset.
                    _smoothGx = gx;
                    _smoothGy = gy;
                    _smoothGz = gz;
                    _hasSmoothingState = true;
                }

                gx = _smoothGx;
                gy = _smoothGy;
                gz = _smoothGz;
            }

            // Sums are weighted by dt so TryTakePending can return a time-weighted mean; Gy and Gz
            // are accumulated with their sign inverted, and Gx as given.
            _pendingDt += dt;
            _pendingGxDt += gx * dt;
            _pendingGyDt -= gy * dt;
            _pendingGzDt -= gz * dt;
        }

        internal bool TryTakePending(out double dt, out double gx, out double gy, out double gz)
        {
            // An empty buffer or a closed gate yields false with zeroed outputs, and also discards
            // anything buffered.
            if (_pendingDt <= 0 || !PhysiologyEnabled)
            {
                ClearPendingInput();
                dt = gx = gy = gz = 0;
                return false;
            }

            dt = _pendingDt;
            // Example: samples (dt 0.02, gx 1) and (dt 0.03, gx 2) give dt 0.05 and gx 0.08 / 0.05
            // = 1.6.
            gx = _pendingGxDt / dt;
            gy = _pendingGyDt / dt;
            gz = _pendingGzDt / dt;
            _pendingDt = 0;
            _pendingGxDt = 0;
            _pendingGyDt = 0;
            _pendingGzDt = 0;
            return true;
        }

        private void ClearPendingInput()
        {
            _pendingDt = 0;
            _pendingGxDt = 0;
            _pendingGyDt = 0;
            _pendingGzDt = 0;
        }

        public override void Update(double deltaTime, double currentGx, double currentGy, double currentGz)
        {
            lock (_stateLock)
            {
                // While gated, the base simulation and the timestamp are left untouched, so
                // IsUpdateRecent turns false about 5 s later.
                if (!PhysiologyEnabled)
                {
                    return;
                }

                base.Update(deltaTime, currentGx, currentGy, currentGz);
                Interlocked.Exchange(ref _lastUpdateTickCount, Environment.TickCount64);
            }
        }

        public override void Reset()
        {
            lock (_stateLock)
            {
                base.Reset();
                // Clearing the stamp makes the member read as never updated until the next Update.
                Interlocked.Exchange(ref _lastUpdateTickCount, 0);
            }
        }

        public new string CreateDiagnosticDump()
        {
            string gDump;
            long updated;
            bool instanceEnabled;
            // Takes a snapshot under the lock so the base dump, timestamp and flag agree with each
            // other; formatting then happens outside the lock.
            lock (_stateLock)
            {
                gDump = base.CreateDiagnosticDump();
                updated = LastUpdateTickCount;
                instanceEnabled = Enabled;
            }

            var lines = new System.Text.StringBuilder();
            lines.AppendLine("KSAInstance");
            lines.Append("KittenId=").AppendLine(KittenId);
            lines.Append("Enabled=").AppendLine(instanceEnabled.ToString());
            lines.Append("HasUpdated=").AppendLine((updated != 0).ToString());
            lines.Append("LastUpdateAgeMilliseconds=").AppendLine(updated == 0 ? "unavailable" : (Environment.TickCount64 - updated).ToString(System.Globalization.CultureInfo.InvariantCulture));
            lines.Append(gDump);
            return lines.ToString();
        }

        public void Dispose()
        {
            // Only logs; no state is released here.
            Logger.Log("Disposing KSAGEffectsLogicInstance for " + KittenId, this);
        }
    }
}
