using System;

namespace BrilaTro.Services;

/// <summary>
/// Bulut cari toplamlarını yerel veresiye satışları ve yerel tahsilatlarla karşılaştırarak
/// açılış borcu, açılış alacağı ve güncel bakiyeyi hesaplar.
/// </summary>
public static class CustomerCloudFinanceMath
{
    /// <summary>
    /// All money values pass through this so comparisons and sums stay at two decimals; halves
    /// round away from zero, e.g. 2.345 gives 2.35 and -2.345 gives -2.35.
    /// </summary>
    public static decimal RoundMoney(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <param name="cloudBorc">API toplamBorc</param>
    /// <param name="cloudAlacak">API toplamAlacak</param>
    /// <param name="cloudBakiye">API bakiye</param>
    /// <param name="localSalesDebt">Yerel iptal hariç veresiye satış toplamı</param>
    /// <param name="inCloudSalesDebt">Yerel veresiye satışlardan bulutta yansımış olanlar</param>
    /// <param name="localCollections">Yerel tahsilat toplamı</param>
    /// <param name="inCloudCollections">Bulutta yansıyan tahsilatlar</param>
    public static void ResolveResidual(
        decimal cloudBorc,
        decimal cloudAlacak,
        decimal cloudBakiye,
        decimal localSalesDebt,
        decimal inCloudSalesDebt,
        decimal localCollections,
        decimal inCloudCollections,
        out decimal openingDebt,
        out decimal openingCredit,
        out decimal openBalance)
    {
        // Negative totals from the cloud are treated as zero before use; only the balance keeps
        // its sign.
        cloudBorc = RoundMoney(cloudBorc < 0m ? 0m : cloudBorc);
        cloudAlacak = RoundMoney(cloudAlacak < 0m ? 0m : cloudAlacak);
        cloudBakiye = RoundMoney(cloudBakiye);

        // ERP borcu/alacağı kolon olarak vermeyebilir; yalnız bakiye gelirse net borca yaz
        if (cloudBorc == 0m && cloudAlacak == 0m)
        {
            // Worked example: borc 0, alacak 0, bakiye -150 gives alacak 150 and borc 0.
            if (cloudBakiye > 0m) cloudBorc = cloudBakiye;
            else if (cloudBakiye < 0m) cloudAlacak = -cloudBakiye;
        }

        localSalesDebt = RoundMoney(localSalesDebt < 0m ? 0m : localSalesDebt);
        localCollections = RoundMoney(localCollections < 0m ? 0m : localCollections);
        inCloudSalesDebt = RoundMoney(inCloudSalesDebt < 0m ? 0m : inCloudSalesDebt);
        inCloudCollections = RoundMoney(inCloudCollections < 0m ? 0m : inCloudCollections);
        // Caps keep the reflected share no larger than the local total, so the remainders below
        // are never negative.
        if (inCloudSalesDebt > localSalesDebt) inCloudSalesDebt = localSalesDebt;
        if (inCloudCollections > localCollections) inCloudCollections = localCollections;

        decimal salesRemainder = RoundMoney(localSalesDebt - inCloudSalesDebt);
        decimal colRemainder = RoundMoney(localCollections - inCloudCollections);
        // Can come out negative when the cloud credit is smaller than the collections already
        // reflected in it.
        openingCredit = RoundMoney(cloudAlacak - inCloudCollections);

        // Nihai bakiye (pozitif = müşteri borçlu): bulut bakiyesi + buluta yansımamış satış − buluta yansımamış tahsilat
        openBalance = RoundMoney(cloudBakiye + salesRemainder - colRemainder);

        // Chosen so that openingDebt + localSalesDebt - localCollections - openingCredit equals
        // openBalance. Example: bakiye 100, alacak 0, local sales 80 (30 in cloud), collections 20
        // (none in cloud) gives openBalance 130, openingCredit 0, openingDebt 70.
        openingDebt = RoundMoney(openBalance - localSalesDebt + localCollections + openingCredit);
    }
}
