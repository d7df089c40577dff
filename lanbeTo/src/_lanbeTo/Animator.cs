using System;
using System.Diagnostics;
using System.Reflection;
using System.Timers;

namespace _lanbeTo
{
    /// <summary>
    /// Sweeps a value from FromValue to ToValue over a duration, calling the named one-float method
    /// of the target on each timer step. Acceleration and deceleration are the fractions of the
    /// duration spent speeding up and slowing down; with both 0 the sweep is linear.
    /// </summary>
    public class Animator
    {
        public delegate void begin();
        public event begin beginEvent;
        public delegate void end();
        public event end endEvent;

        private const int STEP_INTERVAL = 25; // milliseconds between steps

        private readonly object mTarget;
        private readonly MethodInfo mMethod;
        private readonly int mDuration;
        private readonly float mAcceleration;
        private readonly float mDeceleration;
        private readonly Stopwatch mStopwatch = new Stopwatch();
        private readonly Timer mTimer;

        public Animator(object pTarget, string pMethodName, float pFromValue, float pToValue, int pDuration, float pAcceleration, float pDeceleration)
        {
            mTarget = pTarget;
            mMethod = pTarget.GetType().GetMethod(pMethodName, new Type[] { typeof(float) });
            FromValue = pFromValue;
            ToValue = pToValue;
            mDuration = pDuration;
            mAcceleration = pAcceleration;
            mDeceleration = pDeceleration;

            // one step at a time: each step starts the next, so steps never overlap.
            mTimer = new Timer(STEP_INTERVAL);
            mTimer.AutoReset = false;
            mTimer.Elapsed += Step;
        }

        public float FromValue { get; set; }

        public float ToValue { get; set; }

        public void Start()
        {
            if (beginEvent != null)
                beginEvent();
            mStopwatch.Restart();
            mTimer.Start();
        }

        private void Step(object pSender, ElapsedEventArgs pE)
        {
            float lTime = Math.Min(1f, (float)mStopwatch.ElapsedMilliseconds / mDuration);
            float lFraction = Progress(lTime);
            mMethod.Invoke(mTarget, new object[] { FromValue + (ToValue - FromValue) * lFraction });

            if (lTime < 1f)
            {
                mTimer.Start();
            }
            else if (endEvent != null)
            {
                endEvent();
            }
        }

        // distance covered at time pTime (both 0..1): even speed up, cruise, even slow down.
        private float Progress(float pTime)
        {
            float lSpeed = 2f / (2f - mAcceleration - mDeceleration);
            if (pTime < mAcceleration)
                return lSpeed * pTime * pTime / (2f * mAcceleration);
            if (pTime > 1f - mDeceleration)
                return 1f - lSpeed * (1f - pTime) * (1f - pTime) / (2f * mDeceleration);
            return lSpeed * (pTime - mAcceleration / 2f);
        }
    }
}
