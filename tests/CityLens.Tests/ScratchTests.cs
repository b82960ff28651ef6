using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TelmeVik.Model;
using Xunit;

public class ScratchTests
{
    [Fact]
    public void ListViewTap()
    {
        new Application();
        var lv = new Nokia.CityLens.UI.ListView();
        object got = null;
        lv.ItemSelect += (s, e) => got = s;
        var item = new POIItem("Cafe", "id1", new System.Device.Location.GeoCoordinate(60, 24));
        lv.Refresh(new Collection<ARItem> { item });
        lv.ListTitle = "Food";
        var list = (ListBox)lv.FindName("itemList");
        var container = (ListBoxItem)System.Windows.Xaml.XamlLoader.ChildrenOf(list).First();
        var panel = (StackPanel)container.Content;
        Assert.Equal("Cafe", ((TextBlock)panel.Children[1]).Text);
        ((TextBlock)panel.Children[1]).RaiseTap(new Point());
        Assert.Same(item, got);
    }
}
