/*
 * Two enums for dialog input fields and tones, zero meaning None or Neutral.
 */
namespace Lanratra.VPN
{
    public enum DialogField
    {
        None = 0,
        Password = 1,
        Phone = 2,
    }

    public enum DialogTone
    {
        Neutral = 0,
        Danger = 1,
        Success = 2,
    }
}
