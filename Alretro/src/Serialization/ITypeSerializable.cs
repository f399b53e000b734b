namespace Alretro.Serialization
{
    /// <summary>
    /// A type that writes itself to, and reads itself from, a value of type T.
    /// </summary>
    public interface ITypeSerializable<T>
    {
        void Serialize(out T value);

        void Deserialize(T value);
    }
}
