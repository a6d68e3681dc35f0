/*
 * Declares an empty public class in the storage namespace.
 */
namespace ElteVo.Storage;

public class StorageStub
{
}
