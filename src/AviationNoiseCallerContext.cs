/*
 * Keeps a stack of BaseAI callers so nested code can read the innermost one through Current;
 * Current is null when the stack is empty, and so is a Pop call then.
 */
using System.Collections.Generic;

namespace ValheimAviation
{
    internal static class AviationNoiseCallerContext
    {
        private static readonly Stack<BaseAI> Stack = new Stack<BaseAI>();

        public static BaseAI Current => Stack.Count > 0 ? Stack.Peek() : null;

        public static void Push(BaseAI ai) => Stack.Push(ai);
        public static void Pop() { if (Stack.Count > 0) Stack.Pop(); }
    }
}
