/*
 * Lets a character expose a readable and writable PSCharacterState for the current frame.
 */
namespace PlainSight
{
    public interface IPSNetworkedCharacter
    {
        PSCharacterState CurrentFrameState { get; set; }
    }
}
