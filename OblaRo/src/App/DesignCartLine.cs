/*
 * Holds one cart line as an immutable record, derives its rounded total and formats it as nine
 * display cells. Examples supplies a fixed eight-line sample cart that includes two weighed,
 * non-taxable items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace OblaRo.App;

internal sealed record DesignCartLine(int Id,string Name,string Barcode,decimal Quantity,decimal Price,bool Weighed=false,bool Taxable=true)
{
    /// <summary>
    /// Rounds half away from zero to cents. For example, 1.10 × 1.49 = 1.639 rounds to 1.64.
    /// </summary>
    public decimal Total=>Math.Round(Quantity*Price,2,MidpointRounding.AwayFromZero);
    /// <summary>
    /// Only weighed lines fill the "F" and weight cells. The quantity cell drops trailing zeros, so
    /// 2m shows "2" and 1.26m shows "1.26".
    /// </summary>
    public string[] Cells(int index)=>new[]{index.ToString(),Name,Barcode,Weighed?"F":"",Weighed?Quantity.ToString("0.00",CultureInfo.InvariantCulture)+" lb":"",Quantity.ToString("0.####",CultureInfo.InvariantCulture),Price.ToString("0.00",CultureInfo.InvariantCulture),Total.ToString("0.00",CultureInfo.InvariantCulture),Taxable?"T":"F"};
    public static List<DesignCartLine> Examples()=>new()
    {
        new(1,"Bananas","4011",1.26m,.59m,true,false),
        new(2,"Coca-Cola 2L","049000028902",1m,2.99m),
        new(3,"Whole Milk Gallon","078742365440",1m,3.49m),
        new(4,"Lay's Classic Chips 8oz","028400310412",2m,4.29m),
        new(5,"Roma Tomatoes","4087",1.10m,1.49m,true,false),
        new(6,"White Bread","072250003274",1m,2.49m),
        new(7,"Large Eggs 12ct","071890001412",1m,3.29m),
        new(8,"Premium Ice Cream 1.5 qt","041548222319",1m,4.99m)
    };
}
