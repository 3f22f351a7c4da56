using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The Weapon (Atk) and Armor (Def) panels of the shown slot: icon, stats and the 4 gem sockets.
public partial class ScrStone
{
    // Fills one panel from the slot's P3Stone row. A null row (no row for the slot) or a row with
    // no equipment on this side shows the empty-slot art, no stats and no sockets.
    void setEquipDetail(DataRow r, bool isAtk)
    {
        string prefix = isAtk ? "EquipAtk" : "EquipDef";
        Image imgEquip = isAtk ? imgEquipAtk : imgEquipDef;
        TextMeshProUGUI txtAtk = isAtk ? txtEquipAtkAtk : txtEquipDefAtk;
        TextMeshProUGUI txtDef = isAtk ? txtEquipAtkDef : txtEquipDefDef;
        Image[] gems = isAtk ? imgEquipAtkGem : imgEquipDefGem;
        Image[] borders = isAtk ? imgEquipAtkGemBoder : imgEquipDefGemBoder;
        GameObject[] hints = isAtk ? imgEquipAtkGemHint : imgEquipDefGemHint;
        // Same test as onGemSlotTap, so the panel and the socket taps agree on what "no equipment"
        // means.
        bool hasEquip = r != null && r[prefix + "Id"] != System.DBNull.Value;

        // showSlot sets currentSlot before calling here, so it is the slot of this row.
        setEquipRarity(currentSlot, isAtk, hasEquip);
        objAtkEmpty[isAtk ? 0 : 1].SetActive(!hasEquip);
        if (hasEquip)
        {
            imgEquip.sprite = ScrCommon.LoadSprite("Images/" + r[prefix + "Img"]);
            txtAtk.text = Lang.T("Atk ") + ScrCommon.ShortNumber(r[prefix + "Atk"].ToString());
            txtDef.text = Lang.T("Def ") + ScrCommon.ShortNumber(r[prefix + "Def"].ToString());
        }
        else
        {
            imgEquip.sprite = isAtk ? spEmptyEquipAtk : spEmptyEquipDef;
            txtAtk.text = "";
            txtDef.text = "";
        }
        imgEquip.enabled = imgEquip.sprite != null;

        for (int i = 0; i < 4; i++)
        {
            // Columns are numbered by socket (1..4); DBNull counts as 0, as in onGemSlotTap: colour
            // 0 is no socket, gem 0 an empty socket.
            int gemColor = hasEquip ? intCol(r, prefix + "GemColor" + (i + 1), 0) : 0;
            int gem = gemColor != 0 ? intCol(r, prefix + "Gem" + (i + 1), 0) : 0;
            // The border shows the socket's colour, the same art as the Recasting screen.
            if (gemColor != 0) { borders[i].sprite = ScrCommon.LoadSprite("Images/newui/GemColor" + gemColor); showOpaque(borders[i]); }
            else { borders[i].enabled = false; }
            if (gem != 0)
            {
                gems[i].sprite = ScrCommon.LoadSprite("Images/" + r[prefix + "GemImg" + (i + 1)]);
                gems[i].enabled = gems[i].sprite != null;
            }
            else { gems[i].enabled = false; }
            // The hint marks an open socket still waiting for a gem; tapping it opens the picker.
            hints[i].SetActive(gemColor != 0 && gem == 0);
        }
    }
}
