/*
 * Empty public class in the recording namespace; it has no members.
 */
namespace ElteVo.Recording
{
    public class RecordingStub
    {
    }
}
