/*
 * Reading an empty site text with a fallback name yields one job for that line, selected and
 * current.
 */
using RailroadsAutomation;
using Xunit;

public class OrderBookTests
{
    [Fact]
    public void EmptySiteReadsAsOneJobNamedAfterTheFallbackLine()
    {
        var book = OrderBook.Read("", "Линия1");
        Assert.Equal("Линия1", book.Selected);
        Assert.Equal("Линия1", Assert.Single(book.Jobs).Line);
        Assert.Same(book.Jobs[0], book.Current);
    }
}
