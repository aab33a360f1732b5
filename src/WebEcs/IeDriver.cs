namespace WebEcs
{
    /// <summary>
    /// Driver of a stand-alone Internet Explorer window. This agent works in the embedded browser
    /// (WebDriver) and hands IeDriver on only as null, so the class holds no members.
    /// </summary>
    public class IeDriver
    {
    }
}
