/*
 * Builds the full point-of-sale sale screen for the non-kiosk layout from scratch each time Render
 * runs. Render throws away the previous placement helpers and works out a scale factor from the
 * page size. It then builds the header chrome, a cart column with a totals summary, and a right
 * panel with categories, keypad and tender buttons that overlaps the product list in one stage. A
 * footer status bar comes last, and the finished scene is handed over before totals, keyboard
 * binding and cart scroll are refreshed. ButtonGroup drops hidden buttons so they leave no gap,
 * and Summary stores its value labels in fields that later totals updates write into.
 */
using OblaRo.Core;
using OblaRo.Storage;
using Microsoft.Maui.Layouts;

namespace OblaRo.App;

public sealed partial class Pos01Page
    {
    /// <summary>
    /// Returns the same button it was given, so it can wrap a B(...) call inline inside the
    /// ButtonGroup argument lists.
    /// </summary>
    private GlossyButton SingleLine(GlossyButton button)
    {
        button.UseCompactSingleLineCaption();
        return button;
    }

    /// <summary>
    /// One row (or, stacked, one column) of the given buttons, leaving out the hidden ones; with
    /// none left the group itself is hidden.
    /// </summary>
    private Grid ButtonGroup(bool stacked, params View?[] views)
    {
        // The floor keeps small screens usable: a factor of 0.72 gives 5.04, which becomes 6,
        // while a factor of 1.5 gives 10.5.
        var spacing = Math.Max(6, 7 * factor);
        var group = new Grid { ColumnSpacing = spacing, RowSpacing = spacing };
        // OfType drops nulls, so callers pass null for a hidden button and the indices close up.
        // For example, three arguments with the middle one null give two star cells at indices 0
        // and 1.
        var shown = views.OfType<View>().ToArray();
        for (var i = 0; i < shown.Length; i++)
        {
            if (stacked)
            {
                group.RowDefinitions.Add(new RowDefinition(GridLength.Star));
                group.Add(shown[i], 0, i);
            }
            else
            {
                group.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                group.Add(shown[i], i, 0);
            }
        }
        // Callers read this flag: the tender code collapses a row and passes a group on as null
        // when it is hidden.
        group.IsVisible = shown.Length != 0;
        return group;
    }

    private void Render()
    {
        // Cleared before any early return and set again only as the last step, so it refers to a
        // root only once that root is fully built.
        preparedMainRoot = null;
        if (session == null) return;
        if (Kiosk) { RenderKiosk(); return; }
        // The start timestamp for the duration that is recorded as "Main controls prepared" at the
        // end.
        var stageStopwatch = System.Diagnostics.Stopwatch.GetTimestamp();
        // The previous helpers are disposed because new ones get attached to the views built
        // below.
        alaCartePlacement?.Dispose();
        alaCartePlacement = null;
        saleShortcutLayout?.Dispose();
        saleShortcutLayout = null;
        // A preview value, when present, wins over the saved preference, which defaults to true.
        showSaleShortcuts = previewSaleShortcuts
            ?? Preferences.Default.Get("pos-show-sale-shortcuts",
                true);
        // Read before the cart is rebuilt so RestoreCartViewport can bring the cart back to the
        // same scroll position.
        double cartOffsetY = cartScroll?.ScrollY ?? 0;
        BackgroundColor = PosTheme.C(appearance.Background);
        // The smaller of the two ratios against 1640x920 wins. At 1200x800 that is min(0.732,
        // 0.870) = 0.732; at 800x600 it is 0.488, clamped to 0.72; at 3280x1840 it is 2, clamped
        // to 1.5.
        factor = Math.Clamp(Math.Min(Width / 1640, Height / 920), 0.72, 1.5);
        // The panel is rebuilt on every render but reuses productListState, and the menu is passed
        // only when the installation enables MenuSections.
        productListPanel = new ProductListPanel(
            productListState,
            item => ChooseProductTile(item),
            CloseProductList,
            (caption, tone, icon, size, action) => B(caption,
                tone, icon, size, action),
            factor,
            posInstallation?.MenuSections == true
                ? posInstallation.Menu
                : null,
            item => MenuClick(item),
            () => ShowProductOrders(),
            code => AddCode(code),
            () =>
            {
                RecordActivity();
                QueueSaleState();
            });
        // Images and the selected section are carried over into the new panel.
        productListPanel.SetImages(productImages);
        ConfigureProductListImages();
        productListPanel.SelectSection(productSection);
        root = G([1],[112,730,70],12);
        root.BackgroundColor=Colors.Transparent;
        root.Padding=new(Math.Max(10, 14 * factor),
            Math.Max(8, 10 * factor));
        // The third root row is sized by its content, the footer chrome added near the end.
        root.RowDefinitions[2].Height=GridLength.Auto;

        var top = G([135,340,650],[1],16);
        // At factor 1 the weight column is 268 wide; at 0.72 it would be 192.96, so it is clamped
        // to 196.
        top.ColumnDefinitions[0].Width=new(Math.Clamp(268 * factor,196,340));
        var weightStack = new VerticalStackLayout{Spacing=2,VerticalOptions=LayoutOptions.Center};
        weightLabel = L("0.00lb",35,"#FFFFFF",bold:true);
        weightLabel.HorizontalTextAlignment=TextAlignment.Center;
        weightLabel.MaxLines=1;
        var weightScale = L("Weight Scale: 30 LBS @ 0.001 LBS",12,"#D1E7F7",bold:true);
        weightScale.HorizontalTextAlignment=TextAlignment.Center;
        weightScale.MaxLines=1;
        weightStack.Add(weightLabel); weightStack.Add(weightScale); top.Add(weightStack);
        // No invoice label exists in this layout, so the field is reset to null rather than left
        // pointing at an old view.
        invoiceLabel=null;

        var info=G([.55,1.4],[1],15);
        info.Add(HeaderField("Station",L(stationNumber.ToString("00"),25,"#FFFFFF",bold:true)),0,0);
        info.Add(HeaderField("Cashier",L($"{cashier.Name} ({cashier.Id:000})",19,"#FFFFFF",bold:true)),1,0);
        top.Add(info,1,0);
        ordinarySaleHeader=null;
        var ordinaryAppTools=PosHeaderActions.Create(factor,B("Options","slate","tool",11,()=>OnOptions()),
            B("Register Report","red","receipt",11,()=>ShowPracticeRegister()),
            B("Open Drawer","gold","drawer",11,()=>OpenCashDrawer()),
            B("Ticket","purple","receipt",11,()=>ShowJournal(false)),
            B("Scan Price","red","barcode",11,()=>CheckPrice()),
            B("Log Off","gold","power",11,LogOff));
        ordinaryToolsHeader=ordinaryAppTools;
        top.Add(ordinaryAppTools,2,0);
        var ordinaryChrome=ChromeBar(top,10);
        root.Add(ordinaryChrome);
        // The product list toolbar goes into the same header cell as the app tools; the two are
        // later aligned with the product stage.
        top.Add(productListPanel.Toolbar,2,0);

        var body=G([1,1],[1],10);
        var content=G([1,1],[1],10);
        body.Add(content);
        var leftColumn=G([1],[520,190],10);
        leftColumn.RowDefinitions[1].Height=GridLength.Auto;
        // The auto first column holds the action rail, which is added at column 0, while the cart
        // column sits in column 1.
        content.ColumnDefinitions[0].Width=GridLength.Auto;
        body.ColumnSpacing=content.ColumnSpacing=Math.Max(6,12*factor);
        leftColumn.Add(Cart());
        content.Add(leftColumn,1,0);

        // The width threshold of 1200 also controls the sale shortcuts and the split between
        // keypad and tenders below.
        var right=PosSaleActionRail.Create(factor,compactTools: Width<=1200,
            B("Void","slate","void",12,()=>RequestVoid()),
            B("Search","blue","search",12,()=>Search()),
            B("Qty","purple","edit",12,QuantityKey),
            B("Refund Cash","green","money",12,()=>ToggleRefund()),
            B(posInstallation?.CustomerButton == true ? "Customer" : "Repeat Items","green",
                posInstallation?.CustomerButton == true ? "receipt" : "refresh",12,
                ()=>{ if(posInstallation?.CustomerButton == true) SelectCustomer(); else Repeat(); }),
            B("▲","gold",size:22,action:()=>MoveSelection(-1)),
            B("▼","gold",size:22,action:()=>MoveSelection(1)));
        content.Add(right);
        saleShortcutLayout = PosSaleShortcutLayout.Attach(
            body, content, right, showSaleShortcuts, factor, Width <= 1200);
        // Summary fills the tax slots again below; in dual mode they stay empty.
        standardTaxLabels.Clear();
        if(DualActive)
            {
            // The dual layout creates none of these labels, so they are set to null instead of
            // keeping views from an earlier render.
            subtotalLabel=taxLabel=balanceLabel=balanceTitleLabel=discountLabel=depositLabel=ebtLabel=wicLabel=null;
            leftColumn.Add(DualSummary(),0,1);
            }
        else
            {
            dualSummaryLabels.Clear();
            var bottom=G([1],[105,75],8);
            bottom.RowDefinitions[0].Height=GridLength.Auto;
            var topBalance=G([1,1],[1],18);
            var topRows=new System.Collections.Generic.List<(string label,string value)>
                {("SubTotal","0.00")};
            // ConfiguredTaxRates must return at least five entries. Each nonzero rate gets a Tax
            // row: rates of 0, 6.5, 0, 0, 0 give SubTotal, Tax2, Discount, and if all are zero a
            // single generic Tax row is used instead.
            var standardTaxRates=ConfiguredTaxRates();
            for(int i=0;i<5;i++)
                if(standardTaxRates[i]!=0) topRows.Add(($"Tax{i+1}","0.00"));
            if(topRows.Count==1) topRows.Add(("Tax","0.00"));
            topRows.Add(("Discount","0.00"));
            topBalance.Add(Summary(("EBT","0.00"),("WIC","0.00"),("Deposit","0.00")));
            topBalance.Add(Summary(topRows.ToArray()),1,0);
            bottom.Add(topBalance);
            var balance=G([1,1],[1],7);
            var balanceTitle=L("Balance",36,bold:true);
            balanceTitle.VerticalOptions=LayoutOptions.Center;
            balanceTitleLabel=balanceTitle;
            var moneyLabel=L("0.00",42,bold:true);
            moneyLabel.HorizontalTextAlignment=TextAlignment.End;
            moneyLabel.VerticalOptions=LayoutOptions.Center;
            balanceLabel=moneyLabel;
            balance.Add(balanceTitle);
            balance.Add(moneyLabel,1,0);
            var balanceShell=Surface(balance,9);
            // With the ContrastLite appearance the balance box gets a solid black background.
            if(appearance.ContrastLite)
                balanceShell.Background=new SolidColorBrush(Colors.Black);
            bottom.Add(balanceShell,0,1);
            leftColumn.Add(Surface(bottom,10),0,1);
            }

        var rightColumn=G([1],[325,385],10);
        normalRight=rightColumn;
        categoryPanel = new ContentView { Content=Categories()};
        rightColumn.Add(categoryPanel);
        var entry=G(Width<=1200 ? [.36,.64] : [.42,.58],[1],10);
        var pad = G([1,1,1],[65,70,70,70,85],7);
        pad.Add(B("Del","red",size:23,action:()=>Key("Backspace")));
        codeEntry=new Entry{Text=PosCodeInput.Display(buffer),IsReadOnly=true,TextColor=PosTheme.C(appearance.Text),BackgroundColor=Colors.Transparent,FontSize=12,HorizontalTextAlignment=TextAlignment.End,Placeholder="Scan / enter code"};
        codeEntry.SizeChanged+=(_,_)=>FitCodeInput();
        SemanticProperties.SetDescription(codeEntry,"Scan or enter an item code");
        var codeBox=Surface(codeEntry,5);
        pad.Add(codeBox,1,0); pad.SetColumnSpan(codeBox,2);
        // Each key lands at column i%3, row 1+i/3, because row 0 holds Del and the code box.
        // Enter, at i=11, ends up in column 2, row 4.
        string[] keys=["7","8","9","4","5","6","1","2","3","00","0","Enter"];
        for(int i=0;i<keys.Length;i++)
            {
            // Declared inside the loop body, so each button's action captures its own key.
            var key=keys[i];
            var keyButton=B(key,key=="Enter"?"blue":"slate",action:()=>Key(key),size:key=="Enter"?21:30);
            keyButton.UseCompactSingleLineCaption();
            pad.Add(keyButton,i%3,1+i/3);
            }
        entry.Add(pad);

        var tenders = G(new double[]{1}, new double[]{130, 77, 85}, 7);
        // With no installation, every hide flag is false and all tenders are shown.
        var paymentRules=posInstallation?.PaymentVisibility
            ?? new PosTenderVisibility(false, false, false, false,
                false, false, false, false, false, false);
        // WIC and Debit are stacked in one cell, which becomes the third cell of the Cash row only
        // when at least one of them is shown. Outside Commercial mode these buttons get a null
        // action.
        var primary = ButtonGroup(true,
            paymentRules.HideWic ? null : SingleLine(B(paymentRules.EwicEnabled ? "eWIC" : "Wic", "yellow", "card", 16,
                Commercial ? () => WicTender() : null)),
            paymentRules.HideDebit ? null : SingleLine(B("Debit Swipe", "red", "card", 12,
                Commercial ? () => JalreraTender(TenderKind.Credit) : null)));
        tenders.Add(ButtonGroup(false,
            B("Cash", "green", "cash", 21,
                catalog == null || Commercial ? () => PracticeCash(null)
                    : null),
            paymentRules.HideCredit ? null : B(DualActive ? "Credit Card" : "Credit & Debit", "red", "card", 15,
                Commercial ? () => JalreraTender(TenderKind.Credit) : null),
            primary.IsVisible ? primary : null), 0, 0);
        var normal = ButtonGroup(false,
            paymentRules.HideCheck ? null : B("Check", "yellow", "check", 16,
                catalog == null || Commercial ? () => PracticeTender(TenderKind.Check, null) : null,
                true),
            paymentRules.HideEbtFood ? null : B("EBT Food", "blue", "card", 14,
                Commercial ? () => JalreraTender(TenderKind.EbtFood) : null, true),
            paymentRules.HideEbtCash ? null : B("EBT Cash", "blue", "card", 14,
                Commercial ? () => JalreraTender(TenderKind.EbtCash) : null, true));
        tenders.Add(normal, 0, 1);
        // When Check and both EBT buttons are hidden, the row shrinks to zero height so no empty
        // band is left.
        if(!normal.IsVisible)
            tenders.RowDefinitions[1].Height=new GridLength(0);
        // The custom tender caption is trimmed. If it is empty the button shows "ORDER" with the
        // receipt icon; otherwise it shows the caption with the card icon.
        string orderButton = posInstallation?.CustomTender.Trim() ?? "";
        var extra=ButtonGroup(false,
            SingleLine(B("Point Reward","silver","gift",12,()=>ShowLoyalty())),
            paymentRules.HideAccount ? null : SingleLine(B("On Account","purple","account_payment",14,
                ()=>ChargeCustomerAccount())),
            paymentRules.HideCustom ? null : SingleLine(B(string.IsNullOrEmpty(orderButton)
                ? "ORDER" : orderButton,"slate",
                string.IsNullOrEmpty(orderButton) ? "receipt" : "card",15,()=>ConfiguredOrderButton())));
        tenders.Add(extra,0,2);
        entry.Add(tenders,1,0);
        rightColumn.Add(entry,0,1);
        // All sale panels occupy the same rectangle.
        var menuStage = new MenuPageStage
        {
            IsClippedToBounds = true
        };
        // Both panels get proportional bounds of 0,0,1,1, so they overlap exactly and visibility
        // decides which one is seen.
        foreach(View p in new View[]{rightColumn,productListPanel})
            {
            AbsoluteLayout.SetLayoutBounds(p,new Rect(0,0,1,1));
            AbsoluteLayout.SetLayoutFlags(p,AbsoluteLayoutFlags.All);
            menuStage.Add(p);
            }
        body.Add(menuStage,1,0);
        root.Add(body,0,1);
        PosHeaderActions.AlignWithProducts(top,menuStage,
            Math.Max(12,18*factor),ordinaryAppTools,productListPanel.Toolbar);
        UpdateProductListVisibility();
        // The modifier header is updated only while the modifier panel is presented.
        if(modifierPanelPresented) UpdateModifierHeaderVisibility();

        var bottom3=G([1.2,1.7,1,1.5],[1],18);
        bottom3.ColumnDefinitions[2].Width=new(Math.Clamp(155 * factor,130,200));
        var syncCorner=new Grid{MinimumHeightRequest=44};
        syncNoticeButton=new PosButton("Sync","gold",null,12,
            ()=>ShowSyncNotice(),true,null,null,null,true)
            {HeightRequest=44,VerticalOptions=LayoutOptions.Center};
        syncCorner.Add(syncNoticeButton);
        bottom3.Add(syncCorner,2,0);
        // Called after the button exists so the refresh has a view to update.
        RefreshSyncNotice();
        var status = new VerticalStackLayout { Spacing = 3, VerticalOptions = LayoutOptions.Center };
        saleModeLabel = L("SALE", 18, "#00E770", true);
        saleModeLabel.MaxLines = 1;
        // Sale mode keeps its compact column; the version label owns
        // the remaining width.
        var topMetadata = new Grid{ColumnSpacing=10};
        topMetadata.ColumnDefinitions.Add(new(GridLength.Auto));
        topMetadata.ColumnDefinitions.Add(new(GridLength.Star));
        topMetadata.Add(saleModeLabel);
        var versionLabel = L(AppVersion.Label,12,"#FFFFFF");
        versionLabel.VerticalOptions=LayoutOptions.Center;
        versionLabel.HorizontalTextAlignment=TextAlignment.End;
        versionLabel.MaxLines=1;
        SemanticProperties.SetDescription(versionLabel,AppVersion.Details);
        topMetadata.Add(versionLabel,1,0);
        status.Add(topMetadata);
        status.Add(L("Technical Support  555-010-0100",12,"#FFFFFF"));
        status.Add(new RemoteDeskIdLabel(true)
            {
            TextColor=AppAppearance.IsSuperLite ? AppAppearance.Text : Colors.White,
            FontSize=Math.Clamp(16*factor,14,18),FontFamily="OpenSansSemibold",
            MaxLines=2,LineBreakMode=LineBreakMode.WordWrap
            });
        bottom3.Add(status);
        var notice = new VerticalStackLayout { Spacing = 3, VerticalOptions = LayoutOptions.Center };
        // A pending printer notice takes priority over the status text as the starting text, and
        // RefreshStatusHint may then replace it.
        hint = L(printerNotice.Length > 0 ? printerNotice : statusText,13,"#99DCFF");
        RefreshStatusHint();
        hint.HorizontalTextAlignment=TextAlignment.Center;
        hint.MaxLines = 1;
        hint.LineBreakMode = LineBreakMode.TailTruncation;
        notice.Add(hint);
        customerLabel = L("",12,"#FFFFFF");
        customerLabel.HorizontalTextAlignment=TextAlignment.Center;
        customerLabel.MaxLines=1;
        customerLabel.LineBreakMode=LineBreakMode.TailTruncation;
        notice.Add(customerLabel);
        bottom3.Add(notice,1,0);
        var connection = new VerticalStackLayout { Spacing = 3, VerticalOptions = LayoutOptions.Center };
        deviceLabel = L(deviceMessage,12,"#99DCFF");
        deviceLabel.HorizontalTextAlignment=TextAlignment.End;
        deviceLabel.MaxLines = 1;
        deviceLabel.LineBreakMode = LineBreakMode.TailTruncation;
        connection.Add(deviceLabel);
        // Invariant culture keeps the clock format fixed whatever the device locale is.
        clockLabel = L(DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture),12,"#FFFFFF");
        clockLabel.HorizontalTextAlignment=TextAlignment.End;
        clockLabel.MaxLines=1;
        connection.Add(clockLabel);
        bottom3.Add(connection,3,0);
        root.Add(ChromeBar(bottom3,8),0,2);
        // Attached after the footer is in root, then put into the current à la carte open state so
        // a rebuild keeps that state.
        alaCartePlacement = PosAlaCartePlacement.Attach(
            root, ordinaryChrome, menuStage, productListPanel);
        productListPanel.SetAlaCarteMode(
            alaCarteOpen, BackAlaCarte, HomeAlaCarte,
            AlaCarteBackTitle);
        alaCartePlacement.SetExpanded(alaCarteOpen);

        // The appearance is applied to the whole scene only for the SuperLite or native-controls
        // appearances.
        if(appearance.SuperLite || appearance.NativeControls)
            AppAppearance.Apply(alaCartePlacement.Scene);
        // Restaurant mode presents the scene through PresentReactSale; every other mode sets it
        // directly.
        if(Restaurant) PresentReactSale(alaCartePlacement.Scene);
        else SetScene(alaCartePlacement.Scene);
        UpdateDeviceDisplay();
        // Runs after all summary labels are assigned, so the totals reach whichever set of labels
        // this render created.
        UpdateTotals();
        BindKeyboard();
        RestoreCartViewport(cartOffsetY);
        // Set only once the scene is in place and refreshed.
        preparedMainRoot = root;
        UiDiagnostics.Record("Main controls prepared",durationMs:System.Diagnostics.Stopwatch
            .GetElapsedTime(stageStopwatch).TotalMilliseconds);
    }

    /// <summary>
    /// Two columns with one auto-height row for each caption/value pair.
    /// </summary>
    private View Summary(params (string label,string value)[] rows){var grid=G([1,1],[.. rows.Select(_=>1d)],3);
        for(int i=0;i<rows.Length;i++)
            {
            // Only four-character names starting with "Tax" are parsed as slots: "Tax3" gives
            // '3'-'1' = 2, and plain "Tax" gives -1. "TaxA" gives 16, which fails the range check
            // and is treated as an ordinary label.
            int taxSlot=rows[i].label.Length==4 && rows[i].label.StartsWith("Tax",StringComparison.Ordinal)
                ? rows[i].label[3]-'1' : -1;
            grid.RowDefinitions[i].Height=GridLength.Auto;
            grid.Add(L(taxSlot>=0 && taxSlot<5 ? TaxCaption(taxSlot) : rows[i].label,16,bold:true),0,i);
            var label=L(rows[i].value,16);label.HorizontalTextAlignment=TextAlignment.End;
            grid.Add(label,1,i);
            // The value label is stored by slot so per-rate tax updates can find it.
            if(taxSlot>=0 && taxSlot<5) standardTaxLabels[taxSlot]=label;
            // The other fields are matched by exact caption; numbered Tax rows are reached only
            // through their slots.
            switch(rows[i].label)
                {
                case "SubTotal":subtotalLabel=label;break;
                case "Tax":taxLabel=label;break;
                case "Discount":discountLabel=label;break;
                case "EBT":ebtLabel=label;break;
                case "WIC":wicLabel=label;break;
                case "Deposit":depositLabel=label;break;
                }}
        return grid;
    }
    }
