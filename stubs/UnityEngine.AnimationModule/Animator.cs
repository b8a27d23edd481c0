// Stand-in for the Unity engine's animation module (not available here): an Animator that holds its parameters
// by name. Nothing is animated.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private Dictionary<string, int> _integers = new Dictionary<string, int>();
        private Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        private Dictionary<string, float> _floats = new Dictionary<string, float>();

        /// <summary>0 for a parameter never set, as for an unset parameter of a controller.</summary>
        public int GetInteger(string name)
        {
            int value;
            return _integers.TryGetValue(name, out value) ? value : 0;
        }

        public void SetInteger(string name, int value)
        {
            _integers[name] = value;
        }

        public bool GetBool(string name)
        {
            bool value;
            return _bools.TryGetValue(name, out value) && value;
        }

        public void SetBool(string name, bool value)
        {
            _bools[name] = value;
        }

        public float GetFloat(string name)
        {
            float value;
            return _floats.TryGetValue(name, out value) ? value : 0f;
        }

        public void SetFloat(string name, float value)
        {
            _floats[name] = value;
        }

        /// <summary>A trigger is a bool that the state machine consumes; with no state machine it stays set (GetBool reads it).</summary>
        public void SetTrigger(string name)
        {
            _bools[name] = true;
        }
    }
}
