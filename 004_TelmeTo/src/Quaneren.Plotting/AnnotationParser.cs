/*
 * Splits a semicolon-separated annotation string into trimmed items and runs each one. Each item
 * runs the handler registered under that exact text, or otherwise goes to a fallback that receives
 * the text. The void overload runs every item, while the bool overload stops at the first item
 * whose handler returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quaneren.Plotting
{
    static class AnnotationParser
    {
        public static void Run(string annotations, IDictionary<string, Action> actions, Action<string> defaultAction)
        {
            // An empty string or a doubled ";;" still yields an empty item, which is looked up
            // and, if unregistered, passed to defaultAction as "".
            var annos = annotations.Split(';');
            foreach (var anno in annos.Select(s => s.Trim()))
                RunAnnotation(anno, actions, defaultAction);
        }

        private static void RunAnnotation(string annotation, IDictionary<string, Action> actions, Action<string> defaultAction)
        {
            Action act;
            // The lookup uses the dictionary's own key comparison, so case and spacing must match
            // the registered name.
            if (actions.TryGetValue(annotation, out act))
                act();
            else
                defaultAction(annotation);
        }

        public static bool Run(string annotations, IDictionary<string, Func<bool>> actions, Func<string, bool> defaultAction)
        {
            var annos = annotations.Split(';');
            foreach (var anno in annos.Select(s => s.Trim()))
            {
                // Items after a false result are never run.
                if (!RunAnnotation(anno, actions, defaultAction))
                    return false;
            }
            return true;
        }

        private static bool RunAnnotation(string annotation, IDictionary<string, Func<bool>> actions, Func<string, bool> defaultAction)
        {
            Func<bool> act;
            if (actions.TryGetValue(annotation, out act))
                return act();
            else
                return defaultAction(annotation);
        }
    }
}
