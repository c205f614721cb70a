/*
 * Reads the game's three-byte reply after a login handoff and accepts only the exact bytes O, K
 * and newline.
 */
namespace Dallelia.Launcher;

public static class HandoffProtocol
{
    public static async Task ReadAcknowledgement(Stream stream, CancellationToken cancellation)
    {
        var reply = new byte[3];
        // A stream that ends before three bytes arrive is reported as a missing confirmation.
        try { await stream.ReadExactlyAsync(reply, cancellation); }
        catch (EndOfStreamException) { throw new InvalidDataException("Hra ukončila předání přihlášení bez potvrzení."); }
        if (reply[0] != 'O' || reply[1] != 'K' || reply[2] != '\n') throw new InvalidDataException("Hra nepotvrdila přihlášení. Zkus ji spustit znovu.");
    }
}
