// Stand-in for the Unity engine, a host program that no registry serves: only the members that the
// plugin, the game stand-in and the example call. The host drives frames with PlayerLoop.Step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public class WaitForSeconds
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds)
        {
            _seconds = seconds;
        }
    }

    public class GameObject
    {
        public T AddComponent<T>() where T : MonoBehaviour => (T)AddComponent(typeof(T));

        /// <summary>
        /// Creates the behaviour and sends it Awake at once, as the engine does.
        /// </summary>
        public MonoBehaviour AddComponent(Type type)
        {
            var behaviour = (MonoBehaviour)Activator.CreateInstance(type, true);
            PlayerLoop.s_behaviours.Add(behaviour);
            behaviour.SendMessage("Awake");
            return behaviour;
        }
    }

    public class MonoBehaviour
    {
        private readonly List<Routine> _routines = new List<Routine>();
        internal bool _started;

        private class Routine
        {
            public IEnumerator Body;
            public float ResumeAt;
            public int Frame;
        }

        /// <summary>
        /// Runs the routine up to its first yield now, then once a frame: null waits a frame,
        /// WaitForSeconds waits that long.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            var started = new Routine { Body = routine };
            _routines.Add(started);
            Advance(started);
        }

        internal void RunCoroutines()
        {
            foreach (var routine in _routines.ToArray())
            {
                if (routine.Frame < PlayerLoop.s_frame && Time.time >= routine.ResumeAt)
                    Advance(routine);
            }
        }

        private void Advance(Routine routine)
        {
            if (!routine.Body.MoveNext())
            {
                _routines.Remove(routine);
                return;
            }
            routine.Frame = PlayerLoop.s_frame;
            routine.ResumeAt = Time.time + ((routine.Body.Current as WaitForSeconds)?._seconds ?? 0f);
        }

        /// <summary>
        /// Calls the named method by reflection, so Harmony patches on it run.
        /// </summary>
        internal void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }
    }

    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static int s_frame;

        /// <summary>
        /// One frame: Start for behaviours new since the last frame, Update for all, then coroutines.
        /// </summary>
        public static void Step(float deltaTime)
        {
            s_frame++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var behaviour in s_behaviours.ToArray())
            {
                if (behaviour._started)
                    continue;
                behaviour._started = true;
                behaviour.SendMessage("Start");
            }
            foreach (var behaviour in s_behaviours.ToArray())
                behaviour.SendMessage("Update");
            foreach (var behaviour in s_behaviours.ToArray())
                behaviour.RunCoroutines();
        }

        /// <summary>
        /// Destroys every behaviour (OnDestroy is sent) and sets the clock back to zero.
        /// </summary>
        public static void Reset()
        {
            foreach (var behaviour in s_behaviours)
                behaviour.SendMessage("OnDestroy");
            s_behaviours.Clear();
            Time.time = 0f;
        }
    }
}
