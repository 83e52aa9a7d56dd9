/*
 * One work target handed to a routine that walks a list of targets, so that a single greenhouse
 * can be worked through the same path as a whole assignment.
 */
using System.Collections;

namespace HomesteadFarmhands;

internal sealed class WorkTarget<T>(T target) : IReadOnlyList<T>
{
    public T this[int index] => index == 0 ? target : throw new ArgumentOutOfRangeException(nameof(index));

    public int Count => 1;

    public IEnumerator<T> GetEnumerator()
    {
        yield return target;
    }

    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
}
