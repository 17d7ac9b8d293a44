// Stand-in for MAPI33.MapiTypes: a property value is its tag and a value of one type.
namespace MAPI33.MapiTypes
{
    public abstract class Value
    {
        public Tags PropTag { get; }

        protected Value(Tags propTag)
        {
            PropTag = propTag;
        }
    }

    public abstract class Typed<T> : Value
    {
        public T Value { get; }

        protected Typed(Tags propTag, T value) : base(propTag)
        {
            Value = value;
        }
    }

    public class MapiString : Typed<string>
    {
        public MapiString(Tags propTag, string value) : base(propTag, value) { }
    }

    public class MapiUnicode : Typed<string>
    {
        public MapiUnicode(Tags propTag, string value) : base(propTag, value) { }
    }

    public class MapiInt32 : Typed<int>
    {
        public MapiInt32(Tags propTag, int value) : base(propTag, value) { }
    }

    public class MapiBinary : Typed<byte[]>
    {
        public MapiBinary(Tags propTag, byte[] value) : base(propTag, value) { }
    }

    public class MapiBoolean : Typed<bool>
    {
        public MapiBoolean(Tags propTag, bool value) : base(propTag, value) { }
    }
}
