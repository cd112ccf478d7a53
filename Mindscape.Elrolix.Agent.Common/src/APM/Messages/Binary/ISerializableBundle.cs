namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// An item of the relay queue that is sent to the backend as bytes.
/// </summary>
public interface ISerializableBundle
{
    byte[] ToBytes();
}
