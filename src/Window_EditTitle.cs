/*
 * A dialog that edits the stream title stored in LanviTroSettings.StreamTitle. Edits go into a
 * local buffer that starts from the saved title. The player can fill it with a random title from
 * StreamTitleManager or clear it. A warning shows while the buffer contains a word that
 * StreamTitleManager reports. Only the save button writes the buffer back and persists the mod
 * settings.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace LanviTro;

public class Window_EditTitle : Window
{
    public override Vector2 InitialSize => new Vector2(400f, 220f);

    private string editBuffer;
    private string currentRandomTitle;

    public Window_EditTitle()
    {
        layer = WindowLayer.Dialog;
        doCloseX = true;
        forcePause = false;
        absorbInputAroundWindow = true;
        // Enter does not close the dialog, so the buffer is stored only through the save button.
        closeOnAccept = false;
        closeOnCancel = true;
        editBuffer = LanviTroSettings.StreamTitle ?? "";
        // Read once when the dialog opens, so the label built from it does not change while the
        // window stays open, even after regenerating or saving.
        currentRandomTitle = StreamTitleManager.GetDisplayTitle();
    }

    public override void DoWindowContents(Rect inRect)
    {
        Text.Font = GameFont.Small;
        Text.Anchor = TextAnchor.UpperLeft;

        float curY = inRect.y;

        GUI.color = new Color(1f, 0.85f, 0.3f);
        Text.Font = GameFont.Medium;
        Widgets.Label(new Rect(inRect.x, curY, inRect.width, 30f), "编辑直播间标题");
        Text.Font = GameFont.Small;
        curY += 35f;

        GUI.color = new Color(0.7f, 0.7f, 0.7f);
        Text.Font = GameFont.Tiny;
        Widgets.Label(new Rect(inRect.x, curY, inRect.width, 20f), "当前: " + currentRandomTitle);
        Text.Font = GameFont.Small;
        curY += 25f;

        GUI.color = Color.white;
        Widgets.Label(new Rect(inRect.x, curY, inRect.width, 24f), "自定义标题 (留空=自动随机):");
        curY += 26f;

        Rect fieldRect = new Rect(inRect.x, curY, inRect.width, 30f);
        Widgets.DrawBoxSolid(fieldRect, new Color(0.15f, 0.15f, 0.15f, 1f));
        // Input is capped at 50 characters.
        editBuffer = Widgets.TextField(fieldRect.ContractedBy(2f), editBuffer, 50);
        curY += 38f;

        // Checked every frame against the current buffer; the warning is only shown and does not
        // stop saving.
        string sensitiveHit = StreamTitleManager.HasSensitiveWord(editBuffer);
        if (sensitiveHit != null)
        {
            GUI.color = new Color(1f, 0.5f, 0.3f);
            Text.Font = GameFont.Tiny;
            Widgets.Label(new Rect(inRect.x, curY, inRect.width, 20f), "[!] 包含敏感词: " + sensitiveHit);
            Text.Font = GameFont.Small;
            curY += 22f;
        }

        GUI.color = Color.white;

        Rect btnRow = new Rect(inRect.x, inRect.yMax - 55f, inRect.width, 28f);
        Rect btnRandom = new Rect(btnRow.x, btnRow.y, btnRow.width / 2f - 4f, btnRow.height);
        Rect btnClear = new Rect(btnRow.x + btnRow.width / 2f + 4f, btnRow.y, btnRow.width / 2f - 4f, btnRow.height);

        if (Widgets.ButtonText(btnRandom, "🎲 随机生成"))
        {
            editBuffer = StreamTitleManager.GenerateRandomTitle();
        }
        if (Widgets.ButtonText(btnClear, "🗑 清空(自动)"))
        {
            editBuffer = "";
        }

        Rect btnRow2 = new Rect(inRect.x, inRect.yMax - 24f, inRect.width, 24f);
        Rect btnSave = new Rect(btnRow2.x, btnRow2.y, btnRow2.width - 80f, btnRow2.height);
        Rect btnCancel = new Rect(btnRow2.xMax - 75f, btnRow2.y, 75f, btnRow2.height);

        if (Widgets.ButtonText(btnSave, "💾 保存"))
        {
            LanviTroSettings.StreamTitle = editBuffer;
            LanviTroMod.Instance?.WriteSettings();
            Messages.Message("标题已保存", MessageTypeDefOf.PositiveEvent, historical: true);
            Close(doCloseSound: true);
        }
        // Closing here discards the buffer and leaves the stored title as it was.
        if (Widgets.ButtonText(btnCancel, "关闭"))
        {
            Close(doCloseSound: true);
        }
    }
}
