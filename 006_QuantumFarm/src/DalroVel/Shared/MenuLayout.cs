/*
 * Centers an element in a viewport and wraps an index cyclically; WrapIndex(0, -1, 5) returns 4.
 */
namespace DalroVel.Shared;
public static class MenuLayout { public static int Center(int viewportSize, int elementSize) => (viewportSize - elementSize) / 2; public static int WrapIndex(int index, int offset, int count) { if (count < 1) throw new ArgumentOutOfRangeException(nameof(count)); return (index + offset % count + count) % count; } }
