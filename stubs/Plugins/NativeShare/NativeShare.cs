// Stand-in for the NativeShare plugin (global NativeShare): the share sheet is not shown; the last share is kept; not the library's code.
public static class NativeShare
{
    static string s_LastText, s_LastTitle;

    public static void Share(string text, string title)
    {
        s_LastText = text;
        s_LastTitle = title;
    }
}
