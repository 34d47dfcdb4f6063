using System;

namespace ElbeDor.Domain;

/// <summary>
/// Shared CSS widths for grid columns. The px values are fixed, so long content is cut or wrapped,
/// not widened.
/// </summary>
public static class GridCol
{
    // 📐 СТАНДАРТ ШИРИНИ ДЛЯ ВСІХ СІТОК

    // --- ДІЯ (A) ---
    public const string CodeShort = "55px";

    // --- ДАТА (B) ---
    public const string Date = "90px";
    public const string DateTime = "145px";
    public const string Days = "105px";


    // --- ІДЕНТИФІКАЦІЯ (C) ---
    public const string TaxId = "110px"; // Для ЄДРПОУ / ІПН

    // --- ФІНАНСИ (D) ---
    public const string Money = "120px";

    // --- СТАТУС (E) ---    
    public const string StatusBadge = "105px";
    public const string VatBadge = "100px";

    // --- СИСТЕМИ ОПОДАТКУВАННЯ (E) ---
    public const string TaxSystem = "200px";   
    
    // --- ДІЇ (F) ---
    public const string ActionsInline = "105px";
    public const string ActionHybrid = "85px";
    public const string Actions4 = "165px";

    // --- ФЛОУ І ПРОЦЕНТИ ---
    public const string FlexFull = "100%";
    public const string FlexHalf = "50%";
    public const string Flex60 = "60%";
    public const string Flex40 = "40%";
}
