namespace org.symefen.lumos.Kernel.Resource.Serializer {
    /// <summary>
    /// An object that is told before it is serialized and after it is deserialized.
    /// </summary>
    public interface IResourceSerializerSupport {
        void BeforeSerialization();
        void AfterDeserialization();
    }
}
