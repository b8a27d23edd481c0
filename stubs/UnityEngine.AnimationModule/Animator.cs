// Stand-in for the Unity engine's animation module (not available here): an Animator that holds its parameters
// by name. Nothing is animated.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private Dictionary<string, int> _integers = new Dictionary<string, int>();
        private Dictionary<string, bool> _bools = new Dictionary<string, bool>();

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

        public void SetBool(string name, bool value)
        {
            _bools[name] = value;
        }

        /// <summary>A trigger is a bool that the state machine consumes; with no state machine it stays set.</summary>
        public void SetTrigger(string name)
        {
            _bools[name] = true;
        }
    }
}
