// Stand-in for Netcode's field base, net object interface and version stamp.
namespace Netcode
{
    public abstract partial class NetField<T, TSelf> : NetFieldBase<T, TSelf> where TSelf : NetField<T, TSelf>
    {
        protected NetField() { }
        protected NetField(T value) : base(value) { }
    }

    public partial struct NetVersion { }
}
