/*
 * Tests SafeLink paths. Without a locale a guide page passes but the bare /guides/ does not, under
 * en English paths pass while the unprefixed guide path fails, and an expired message gets no
 * link.
 */
using OpenSteps.App;

namespace StepGuide.Tests;

public class MessagesTests
{
    /// <summary>
    /// expires defaults to long.MaxValue, so an item never expires unless a test sets it.
    /// </summary>
    static Announcement Item(string url, string? locale = null, long expires = long.MaxValue) =>
        new("msg-0123456789abcdef01234567", 1, "title", "summary", "body", 0, expires, "open", url, locale);

    [Fact]
    public void Links_follow_the_site_paths_of_their_locale()
    {
        Assert.True(DesktopMessages.SafeLink(Item("/guides/abc-1/")));
        Assert.False(DesktopMessages.SafeLink(Item("/guides/")));
        Assert.True(DesktopMessages.SafeLink(Item("/en/contact/", "en")));
        Assert.True(DesktopMessages.SafeLink(Item("/en/privacy/", "en")));
        Assert.False(DesktopMessages.SafeLink(Item("/guides/abc-1/", "en")));
    }

    [Fact]
    public void An_expired_message_has_no_link() =>
        Assert.False(DesktopMessages.SafeLink(Item("/guides/abc-1/", expires: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1)));
}
