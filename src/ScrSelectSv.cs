/*
 * Runs the server-selection screen. On start it builds animated decoration around the select
 * button and hides it. It then asks the server-list procedure for rows and fills a dropdown plus
 * six parallel lists, showing the decoration once the rows arrive. Choosing a server checks the
 * open and maintenance flags in those lists, switches the connection to the row's connection
 * string, asks the server to select it, and loads the new-user or main scene from the reply. A
 * second panel sends a password change through the connection helper and turns its result code
 * into a notice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class ScrSelectSv : MonoBehaviour
{
    public GameObject panelSv;
    public GameObject panelChangePass;
    public GameObject panelNotice;
    public TMP_Dropdown drdServer;
    public Button btnSelect;
    public Button btnToChangePass;
    public Button btnChangePass;
    public Button btnBack;
    public Button btnBack2;
    public TMP_InputField ipfOldPass;
    public TMP_InputField ipfNewPass;
    public TMP_InputField ipfNewPass2;
    public TextMeshProUGUI txtNotice;

    public static Int32 SvValue;

    private DataTable dt;

    /// <summary>
    /// The six drd lists are filled together, one entry per result row in row order. Index i in
    /// each list therefore describes dropdown option i, and select() reads all of them at
    /// drdServer.value.
    /// </summary>
    private List<string> drdValue = new List<string>();
    private List<string> drdName = new List<string>();
    private List<string> drdConn = new List<string>();
    private List<bool> drdPending = new List<bool>();
    private List<bool> drdOpen = new List<bool>();
    private List<string> drdOpenAt = new List<string>();
    /// <summary>
    /// Empty until decorateStart fills it with the five decoration objects, so showStart does
    /// nothing before that.
    /// </summary>
    private GameObject[] startObjs = new GameObject[0];

    private void showStart(bool on)
    {
        // Unity's overloaded null check also catches destroyed objects, so those entries are
        // skipped instead of touched.
        foreach (GameObject o in startObjs)
            if (o != null) o.SetActive(on);
    }

    void Start()
    {
        // Must come before showStart(false), because decorateStart is what fills startObjs. In the
        // other order the hide would loop over an empty array and the decoration would show before
        // the list loads.
        decorateStart();
        showStart(false);  // Đế chỉ hiện khi đã nạp xong danh sách server

        //Get list server     
        StartCoroutine(ConnectSv.Connect0.Exec3("EXECUTE dbo.P3ServerList", delegate (DataTable dt)
        {
            // The callback parameter shadows the field of the same name, so this. is needed to
            // store the table beyond the callback.
            this.dt = dt;
            // On a null table nothing is added and the decoration stays hidden. A later press of
            // select then hits the empty-list check and reports a failed connection.
            if (dt != null)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    drdValue.Add(dr["Value"].ToString());
                    drdName.Add(dr["Name"].ToString());
                    drdConn.Add(dr["Conn"].ToString());
                    // Convert.ToBoolean throws on DBNull, so IsPending and IsOpen must come back
                    // as non-null values.
                    drdPending.Add(Convert.ToBoolean(dr["IsPending"]));
                    drdOpen.Add(Convert.ToBoolean(dr["IsOpen"]));
                    drdOpenAt.Add(dr["OpenAt"].ToString());
                }
                // The options are replaced wholesale with the names, which keeps option order
                // equal to the list order above.
                drdServer.ClearOptions();
                drdServer.AddOptions(drdName);
                showStart(true);
            }
        }));

        //Btn            
        btnSelect.onClick.AddListener(delegate
        {
            StartCoroutine(select());
        });
        btnToChangePass.onClick.AddListener(delegate
        {
            panelSv.SetActive(false);
            ScrCommon.ShowPanel(this, panelChangePass);
        });
        btnChangePass.onClick.AddListener(delegate
        {
            // All three fields must be non-empty and the two new entries equal. Otherwise no
            // request is sent, and the same failure notice and shake as a server rejection are
            // shown.
            if (ipfNewPass.text == ipfNewPass2.text && ipfOldPass.text != "" && ipfNewPass.text != "" && ipfNewPass2.text != "")
            {
                StartCoroutine(ConnectSv.Connect0.ChangePass(ipfOldPass.text, ipfNewPass.text, delegate (string getReturn)
                {
                    // The reply string is matched against fixed codes: 1 success, 2 too soon, 429
                    // too many attempts. Anything else, including null, falls to the generic
                    // failure branch.
                    if (getReturn == "1")
                    {
                        // Đổi pass → xoá token ghi nhớ, phải đăng nhập lại
                        PlayerPrefs.DeleteKey("RememberToken");
                        // Save writes the deleted key to storage now rather than at a normal quit.
                        PlayerPrefs.Save();
                        panelChangePass.SetActive(false);
                        panelSv.SetActive(true);
                        StartCoroutine(notice(Lang.T("Changed")));
                    }
                    else if (getReturn == "2")
                    {
                        StartCoroutine(notice(Lang.T("Password only be changed after 7 days!")));
                    }
                    else if (getReturn == "429")
                    {
                        StartCoroutine(notice(Lang.T("Too many attempts, please wait a minute!")));
                    }
                    else
                    {
                        StartCoroutine(notice(Lang.T("Change password failed!")));
                        StartCoroutine(ScrCommon.Shake(panelChangePass.GetComponent<RectTransform>(), 12f, 0.35f));
                    }
                }));
            }
            else
            {
                StartCoroutine(notice(Lang.T("Change password failed!")));
                StartCoroutine(ScrCommon.Shake(panelChangePass.GetComponent<RectTransform>(), 12f, 0.35f));
            }
        });
        btnBack.onClick.AddListener(delegate
        {
            panelChangePass.SetActive(false);
            panelSv.SetActive(true);
        });
        btnBack2.onClick.AddListener(delegate
        {
            SceneManager.LoadScene("SceneLogin");
        });
    }

    IEnumerator select()
    {
        // No rows means the list request failed or came back empty, so there is no valid dropdown
        // index to read.
        if (drdValue.Count == 0)
        {
            StartCoroutine(notice(Lang.T("Connect failed!")));
        }
        else if (drdOpen[drdServer.value] == false)
        {
            StartCoroutine(notice(openAtText(drdOpenAt[drdServer.value])));
        }
        else if (drdPending[drdServer.value] == true)
        {
            StartCoroutine(notice(Lang.T("Server under maintenance!")));
        }
        else
        {
            SvValue = int.Parse(drdValue[drdServer.value]);

            bool connectOk = false;
            // SetSv reports through the callback. A coroutine cannot return a value, so the local
            // captures it and is read only after the yield finishes.
            yield return ConnectSv.Connect.SetSv(drdConn[drdServer.value], delegate (bool ok)
            {
                connectOk = ok;
            });
            if (!connectOk)
            {
                // Không với được server → báo luôn
                StartCoroutine(notice(Lang.T("Connect failed!")));
            }
            else
            {
            //Select Server
            string getReturn = null;
            // Reply codes: -1 means the account is in use here, -2 means the server is full, and 0
            // means no character yet. Any other value is passed on as @Id to P0SelectSv.
            yield return ConnectSv.Connect.SelectServer(delegate (string r)
            {
                getReturn = r;
            });
            if (getReturn == "-1")
            {
                StartCoroutine(notice(Lang.T("Account is being used on this server!")));
            }
            else if (getReturn == "-2")
            {
                StartCoroutine(notice(Lang.T("Server is overloaded! Please try again later.")));
            }
            else
            {
                // Both the new-user and main branches pass through this wait before their scene
                // load.
                yield return ImageOverride.WaitReady(5f); // chờ image remap trước khi sang scene
                if (getReturn == "0")
                {
                    SceneManager.LoadScene("SceneNewUser");
                }
                else
                {
                    //GetPoint            
                    yield return ConnectSv.Connect0.Exec0("EXECUTE dbo.P0SelectSv @UName = " + ConnectSv.Sql.Str(ConnectSv.Session.UName) + ", @SvValue = " + SvValue.ToString() + ", @Id = " + getReturn);

                    //Load ani                     
                    yield return AniTable.Load(true);

                    // Reached only after the selection record and the animation-table load have
                    // each been awaited in turn.
                    SceneManager.LoadScene("SceneMain");
                }
            }
            }  // else (connectOk)
        }
    }

    // 2026-07-22 09:00 → "9h" | 2026-07-20 10:30 → "10h30", kèm ngày
    private static string openAtText(string openAt)
    {
        DateTime t;
        // Only the exact yyyy-MM-dd HH:mm shape, in invariant culture, is accepted. Any other
        // text, including empty, gives the generic not-open message.
        if (!DateTime.TryParseExact(openAt, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
            return Lang.T("Server is not open yet!");
        // In the H'h'mm pattern the quoted h is a literal letter, and H has no leading zero. Whole
        // hours skip the pattern entirely.
        string hm = t.Minute == 0 ? t.Hour + "h" : t.ToString("H'h'mm");
        // The date part is always printed day first as dd/MM/yyyy.
        return string.Format(Lang.T("Server opens at: {0} on {1}."), hm, t.ToString("dd/MM/yyyy"));
    }

    IEnumerator notice(string notice)
    {
        // Waits for the shared notice routine, so a caller that yields on this resumes only when
        // the notice ends.
        yield return ScrCommon.Notice(panelNotice, txtNotice, notice);
    }

    // Nút Start cho vào game: đế phát sáng ấm + tia nắng + sao lấp lánh + nhịp thở + chiếu quét
    void decorateStart()
    {
        // Captures the button's parent, sibling slot and position before it is reparented. Every
        // layer below is placed at this position and inserted from this index.
        RectTransform btn = (RectTransform)btnSelect.transform;
        Transform parent = btn.parent;
        int idx = btn.GetSiblingIndex();
        Vector2 pos = btn.anchoredPosition;

        // 1) Đế dưới: quầng cam ấm thở + tia nắng xoay + tia trắng ngược chiều nhẹ
        Image glow = ScrCommon.NewImage("StartGlow", parent, UiShapes.Glow(), new Color(1f, 0.5f, 0.08f, 1f), pos, new Vector2(380, 380), false);
        UiIdleFx.Add(glow.gameObject, UiIdleFx.Mode.Pulse, 0.8f, 0.10f, 0f);
        Image rays = ScrCommon.NewImage("StartRays", parent, UiShapes.Rays(), new Color(1f, 0.78f, 0.2f, 1f), pos, new Vector2(460, 460), false);
        UiIdleFx.Add(rays.gameObject, UiIdleFx.Mode.Spin, 22f);
        Image rays2 = ScrCommon.NewImage("StartRays2", parent, UiShapes.Rays(), new Color(1f, 0.95f, 0.6f, 0.8f), pos, new Vector2(330, 330), false);
        // Tilted 15 degrees and spun the opposite way to the first rays (-35 against 22), so the
        // two sets never line up.
        rays2.rectTransform.localEulerAngles = new Vector3(0f, 0f, 15f);
        UiIdleFx.Add(rays2.gameObject, UiIdleFx.Mode.Spin, -35f);

        // 2) Quỹ đạo 6 ngôi sao trắng-vàng xoay chậm, mỗi ngôi tự lấp lánh lệch pha
        RectTransform orbitRt = ScrCommon.NewRect("StartOrbit", parent, pos, new Vector2(300, 300));
        UiIdleFx.Add(orbitRt.gameObject, UiIdleFx.Mode.Spin, 50f);
        for (int k = 0; k < 6; k++)
        {
            // Six stars sit 60 degrees apart. Even k are white, size 26 at radius 140; odd k are
            // gold, size 18 at radius 118. For example, k=1 lands at (59, 102).
            float a = k * Mathf.PI / 3f, rad = (k % 2 == 0 ? 140f : 118f);
            Image st = ScrCommon.NewImage("Star" + k, orbitRt, UiShapes.Star(), (k % 2 == 0 ? Color.white : new Color(1f, .85f, .3f, 1f)),
                new Vector2(Mathf.Cos(a) * rad, Mathf.Sin(a) * rad), Vector2.one * (k % 2 == 0 ? 26f : 18f), false);
            UiIdleFx.Add(st.gameObject, UiIdleFx.Mode.Pulse, 1.5f, 0.30f, k * 0.33f);
        }

        // 3) Gắn nút vào khung "Beat" thở theo nhịp
        RectTransform beat = ScrCommon.NewRect("StartBeat", parent, pos, btn.sizeDelta);
        btn.SetParent(beat, false);
        btn.anchoredPosition = Vector2.zero;
        UiIdleFx.Add(beat.gameObject, UiIdleFx.Mode.Pulse, 0.9f, 0.05f);
        // Reinserting from idx keeps the draw order glow, rays, rays2, orbit, and then the
        // wrapper, so the button draws on top, all at its former slot.
        glow.transform.SetSiblingIndex(idx); rays.transform.SetSiblingIndex(idx + 1); rays2.transform.SetSiblingIndex(idx + 2);
        orbitRt.SetSiblingIndex(idx + 3); beat.SetSiblingIndex(idx + 4);
        // showStart toggles only these five. The shine is a child of the button, so it hides along
        // with the wrapper.
        startObjs = new GameObject[] { glow.gameObject, rays.gameObject, rays2.gameObject, orbitRt.gameObject, beat.gameObject };

        // 4) Đèn pha quét ngang nút: Mask cắt dải pha quét theo khung
        btn.gameObject.AddComponent<Mask>().showMaskGraphic = true;
        Image shine = ScrCommon.NewImage("Shine", btn, UiShapes.Glow(), new Color(1f, 1f, 0.9f, 0.9f), Vector2.zero, new Vector2(70, 340), false);
        shine.rectTransform.localEulerAngles = new Vector3(0f, 0f, -20f);
        UiIdleFx.Add(shine.gameObject, UiIdleFx.Mode.Sweep, 0.45f, btn.sizeDelta.x * 0.75f);
    }
}
