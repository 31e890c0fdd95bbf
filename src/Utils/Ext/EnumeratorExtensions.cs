/*
 * Drains a coroutine-style enumerator on the spot and steps into nested enumerators depth first.
 */
using System.Collections;

namespace Skins.Utils.Ext;

public static class EnumeratorExtensions
{
    /// <summary>
    /// When Current is an IEnumerator, it is pushed and run to its end before its parent resumes;
    /// other yielded values, such as null or a wait object, are skipped without waiting.
    /// </summary>
    public static void RunSync(this IEnumerator enumerator)
    {
        Stack<IEnumerator> stack = new();
        stack.Push(enumerator);

        while (stack.Count > 0)
        {
            IEnumerator top = stack.Peek();

            // Advance
            if (top.MoveNext())
            {
                if (top.Current is IEnumerator current)
                {
                    stack.Push(current);
                }
            }
            else
            {
                stack.Pop();
            }
        }
    }
}
