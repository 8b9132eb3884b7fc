/*
 * Stacks the visible children top to bottom and splits them into columns, in child order, when
 * they do not fit the available height. Measure finds the smallest column count whose tallest
 * column fits and caps it by how many EnAzSutunEn-wide columns fit the width. It stores that count
 * in _sutunSayisi, which Arrange reuses, so Arrange depends on a preceding measure. Arrange shares
 * the final width equally among the columns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CyteNia.Arayuz;

/// <summary>
/// Öğeleri yukarıdan aşağı sıralar; kullanılabilir yüksekliğe sığmazsa yeni sütunlara böler.
/// Sütun sayısı genişliğe göre en az sütun genişliğiyle sınırlanır.
/// </summary>
public class SigdiranSutun : Panel
{
    /// <summary>
    /// Pencere daralınca bir sütuna ayrılacak en az genişlik.
    /// </summary>
    public double EnAzSutunEn { get; set; } = 200;

    /// <summary>
    /// İstenen sütun genişliğinin tabanı; daha geniş öğe varsa onun genişliği alınır.
    /// </summary>
    public double SutunTabanEn { get; set; } = 420;

    public double OgeArasi { get; set; } = 6;
    public double SutunArasi { get; set; } = 10;

    /// <summary>
    /// Written in MeasureOverride and read in ArrangeOverride.
    /// </summary>
    private int _sutunSayisi = 1;

    public SigdiranSutun()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Top;

        KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Continue);
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Continue);
    }

    private List<UIElement> Gorunurler()
    {
        var ogeler = new List<UIElement>();
        foreach (UIElement cocuk in InternalChildren)
        {
            if (cocuk.Visibility == Visibility.Collapsed)
                continue;
            ogeler.Add(cocuk);
        }
        return ogeler;
    }

    private static List<List<UIElement>> Sutunlar(List<UIElement> ogeler, int sutunSayisi)
    {
        var sutunlar = new List<List<UIElement>>();
        if (ogeler.Count == 0)
            return sutunlar;
        // Each column takes hedef items. With 7 items and 3 columns, hedef is 3 and the groups are
        // 3, 3 and 1. With 5 items and 4 columns, only 3 groups result (2, 2, 1), so callers use
        // the returned count.
        int hedef = (int)Math.Ceiling((double)ogeler.Count / sutunSayisi);
        for (int i = 0; i < ogeler.Count; i += hedef)
            sutunlar.Add(ogeler.GetRange(i, Math.Min(hedef, ogeler.Count - i)));
        return sutunlar;
    }

    private double SutunYuksekligi(List<UIElement> sutun)
    {
        double yukseklik = 0;
        for (int i = 0; i < sutun.Count; i++)
            yukseklik += sutun[i].DesiredSize.Height + (i > 0 ? OgeArasi : 0);
        return yukseklik;
    }

    /// <summary>
    /// En uzun sütunu verilen yüksekliğe sığan en küçük sütun sayısını bulur;
    /// hiçbiri sığmazsa her öğe kendi sütununda kalır.
    /// </summary>
    private int SutunSayisiniBul(List<UIElement> ogeler, double sinir)
    {
        if (ogeler.Count == 0)
            return 1;
        // Sınırsız ya da geçersiz yükseklikte tek sütun
        if (double.IsInfinity(sinir) || double.IsNaN(sinir) || sinir <= 0)
            return 1;
        // Every attempt rebuilds the groups and checks its tallest column; the first count that
        // fits, within 0.5 tolerance, wins.
        for (int sayi = 1; sayi <= ogeler.Count; sayi++)
        {
            double yukseklik = 0;
            foreach (var sutun in Sutunlar(ogeler, sayi))
            {
                double h = SutunYuksekligi(sutun);
                if (h > yukseklik)
                    yukseklik = h;
            }
            if (yukseklik <= sinir + 0.5)
                return sayi;
        }
        // Reached only when even one item per column exceeds the height.
        return ogeler.Count;
    }

    protected override Size MeasureOverride(Size kullanilabilir)
    {
        foreach (UIElement cocuk in InternalChildren)
            cocuk.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        var ogeler = Gorunurler();
        _sutunSayisi = SutunSayisiniBul(ogeler, kullanilabilir.Height);

        // pencere daralırsa sütun sayısı genişliğe göre sınırlanır
        if (!double.IsInfinity(kullanilabilir.Width)
            && !double.IsNaN(kullanilabilir.Width)
            && EnAzSutunEn > 0)
        {
            // Width 650 with EnAzSutunEn 200 and SutunArasi 10 gives floor(660/210) = 3 columns at
            // most.
            int enFazlaSutun = (int)Math.Floor((kullanilabilir.Width + SutunArasi) / (EnAzSutunEn + SutunArasi));
            if (enFazlaSutun < 1)
                enFazlaSutun = 1;
            if (_sutunSayisi > enFazlaSutun)
                _sutunSayisi = enFazlaSutun;
        }

        // The column width is SutunTabanEn, or the widest visible child if that is wider.
        double genislik = SutunTabanEn;
        foreach (var oge in ogeler)
        {
            if (oge.DesiredSize.Width > genislik)
                genislik = oge.DesiredSize.Width;
        }
        // Two columns of 420 with a gap of 10 request 850, capped at the available width when it
        // is finite.
        double en = _sutunSayisi * genislik + (_sutunSayisi - 1) * SutunArasi;
        if (!double.IsInfinity(kullanilabilir.Width))
            en = Math.Min(en, kullanilabilir.Width);

        double boy = 0;
        // After the width cap there may be fewer columns, so the height returned can exceed the
        // available height.
        foreach (var sutun in Sutunlar(ogeler, _sutunSayisi))
        {
            double h = SutunYuksekligi(sutun);
            if (h > boy)
                boy = h;
        }

        return new Size(en, boy);
    }

    protected override Size ArrangeOverride(Size son)
    {
        // With no visible children nothing is arranged.
        if (Gorunurler() is not { Count: > 0 } ogeler)
            return son;

        // Ölçüde bulunan sütun sayısıyla dizilir; genişlik sütunlara eşit paylaştırılır
        var sutunlar = Sutunlar(ogeler, _sutunSayisi);
        // Max(1) keeps the width positive when the gaps use up the space. For example, a width of
        // 850 over 2 columns gives 420 each.
        double sutunEn = Math.Max(1, (son.Width - (sutunlar.Count - 1) * SutunArasi) / sutunlar.Count);

        double x = 0;
        foreach (var sutun in sutunlar)
        {
            double y = 0;
            foreach (UIElement oge in sutun)
            {
                // Each child is stretched to the column width and keeps its own desired height.
                oge.Arrange(new Rect(x, y, sutunEn, oge.DesiredSize.Height));
                y += oge.DesiredSize.Height + OgeArasi;
            }
            x += sutunEn + SutunArasi;
        }
        return son;
    }
}
