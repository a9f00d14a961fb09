namespace KubeOps.Kosi.KosiLib;

/// <summary>
/// An error of KOSI with its code and a message for the user.
/// </summary>
public class AppException : Exception
{
    public int Code { get; }

    public AppException(int code, string message) : base(message)
    {
        Code = code;
    }
}
