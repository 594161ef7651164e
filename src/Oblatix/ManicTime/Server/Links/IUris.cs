namespace Oblatix.ManicTime.Server.Links;

public interface IUris
{
    /// <summary>
    /// Where bearer tokens are issued.
    /// </summary>
    string Token();
}
