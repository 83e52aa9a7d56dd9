// Stand-in for the game's Netcode library: net fields hold a plain value; nothing is synchronised.
using Microsoft.Xna.Framework;

namespace Netcode
{
    public partial interface INetSerializable { }

    public abstract partial class NetFieldBase<T, TSelf> : INetSerializable where TSelf : NetFieldBase<T, TSelf>
    {
        protected T value;

        protected NetFieldBase() => this.value = default!;

        protected NetFieldBase(T value) => this.value = value;

        public virtual T Value
        {
            get => this.value;
            set => this.Set(value);
        }

        /// <summary>
        /// Only stores the value: no change event is raised, unlike the game's Netcode, whose Set
        /// raises the field's change events when the value differs.
        /// </summary>
        public virtual void Set(T newValue) => this.value = newValue;

        public T Get() => this.value;

        public static implicit operator T(NetFieldBase<T, TSelf> field) => field.value;

        public override string? ToString() => this.value?.ToString();
    }

    public partial class NetInt : NetFieldBase<int, NetInt> { public NetInt() { } public NetInt(int value) : base(value) { } }
    public partial class NetBool : NetFieldBase<bool, NetBool> { public NetBool() { } public NetBool(bool value) : base(value) { } }
    public partial class NetString : NetFieldBase<string, NetString> { public NetString() { } public NetString(string value) : base(value) { } }
    public partial class NetLong : NetFieldBase<long, NetLong> { public NetLong() { } public NetLong(long value) : base(value) { } }
    public partial class NetFloat : NetFieldBase<float, NetFloat> { public NetFloat() { } public NetFloat(float value) : base(value) { } }
    public partial class NetDouble : NetFieldBase<double, NetDouble> { public NetDouble() { } public NetDouble(double value) : base(value) { } }
    public partial class NetByte : NetFieldBase<byte, NetByte> { public NetByte() { } public NetByte(byte value) : base(value) { } }
    public partial class NetColor : NetFieldBase<Color, NetColor> { public NetColor() { } public NetColor(Color value) : base(value) { } }
    public partial class NetVector2 : NetFieldBase<Vector2, NetVector2>
    {
        public NetVector2() { }
        public NetVector2(Vector2 value) : base(value) { }
        public float X { get => this.value.X; set => this.value.X = value; }
        public float Y { get => this.value.Y; set => this.value.Y = value; }
    }

    public partial class NetPoint : NetFieldBase<Point, NetPoint>
    {
        public NetPoint() { }
        public NetPoint(Point value) : base(value) { }
        public int X { get => this.value.X; set => this.value.X = value; }
        public int Y { get => this.value.Y; set => this.value.Y = value; }
    }

    public partial class NetRectangle : NetFieldBase<Rectangle, NetRectangle> { public NetRectangle() { } public NetRectangle(Rectangle value) : base(value) { } }
    public partial class NetEnum<T> : NetFieldBase<T, NetEnum<T>> where T : struct, Enum { public NetEnum() { } public NetEnum(T value) : base(value) { } }
    public partial class NetRef<T> : NetField<T, NetRef<T>> where T : class? { public NetRef() { } public NetRef(T value) : base(value) { } }
    public partial class NetLocationRef : NetFieldBase<StardewValley.GameLocation, NetLocationRef> { }
}
