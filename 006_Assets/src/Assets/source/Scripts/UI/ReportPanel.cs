/*
 * Drives a two-step player report dialog. showMainPanel fills btnsContainer with one button per
 * human player in Game.s.otherPlayers, disabling those already reported. Choosing a player calls
 * showConfirmPanel, which swaps views and replaces the list with a single confirmation button.
 * Confirming calls sendReport, which marks the player reported and raises OnClose, which Cancel
 * also raises.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using static mgExtensions;

namespace Zalritor
{
    public class ReportPanel : MonoBehaviour
    {
        public GameObject panel;

        public GameObject selectPlayerPanel;
        public GameObject confirmPanel;

        public Transform btnsContainer;
        public Button btnCancel;
        public Button reportPlayerBtnPrefab;
        public Button confirmPlayerBtnPrefab;

        [NonSerialized]
        public UnityEvent OnClose = new UnityEvent();

        void Awake()
        {
            btnCancel.onClick.AddListener(() =>
            {
                OnClose.Invoke();
            });
        }

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, so old children remain in the
        /// container while new buttons are added in the same call.
        /// </summary>
        void clearBtnsContainer()
        {
            foreach (Transform child in btnsContainer)
                Destroy(child.gameObject);
        }

        public void showMainPanel()
        {
            panel.SetActive(true);
            confirmPanel.SetActive(false);
            selectPlayerPanel.SetActive(true);

            clearBtnsContainer();

            Button firstEnabledPlayerReportBtn = null;
            // Bots are skipped; if every other player is a bot no buttons appear and focus falls
            // to Cancel.
            foreach (var p in Game.s.otherPlayers)
            {
                if (!p.isBot)
                {
                    var reportPlayerBtn = Instantiate(reportPlayerBtnPrefab);
                    reportPlayerBtn.transform.parent = btnsContainer;

                    var txt = reportPlayerBtn.GetComponentInChildren<Text>();
                    // Example: an unreported player shows as "name - [level]", a reported one as
                    // "name  [REPORTED]" and cannot be clicked.
                    txt.text = p.nickname + ((!p.reported) ? " - [" + p.curLevel + "]" : "  [REPORTED]");
                    reportPlayerBtn.interactable = !p.reported;

                    Player confirmPlayer = p;

                    var block = reportPlayerBtn.GetComponentInChildren<BlockChatBtn>();
                    // The block control is assigned for every listed player, reported or not.
                    block.assignOffender(confirmPlayer);

                    if (reportPlayerBtn.interactable)
                    {
                        reportPlayerBtn.onClick.AddListener(() =>
                        {
                            showConfirmPanel(confirmPlayer);
                        });

                        // Remembers the first clickable button so it receives focus below.
                        if (firstEnabledPlayerReportBtn == null)
                            firstEnabledPlayerReportBtn = reportPlayerBtn;
                    }

                    var analyze = reportPlayerBtn.GetComponentInChildren<AnalyzePlayerBtn>();
                    if (analyze) // first of all, do the player report buttons even have this script component on children yet?
                    {
                        // Moderators get the analyze control for this player; for others it is
                        // hidden.
                        if (SuperChat.s.isMod)
                            analyze.assignPlayer(confirmPlayer);
                        else
                            analyze.gameObject.SetActive(false);
                    }
                }
            }

            Zalritor.UI.Modal.UiModalScope.MoveTopFocus(firstEnabledPlayerReportBtn != null ? firstEnabledPlayerReportBtn.gameObject : btnCancel.gameObject);
        }

        void showConfirmPanel(Player confirmPlayer)
        {
            selectPlayerPanel.SetActive(false);
            confirmPanel.SetActive(true);

            // The confirm view reuses the same container, so the player list is cleared first.
            clearBtnsContainer();

            var confirmPlayerBtn = Instantiate(confirmPlayerBtnPrefab);
            confirmPlayerBtn.transform.parent = btnsContainer;

            var txt = confirmPlayerBtn.GetComponentInChildren<Text>();
            txt.text = confirmPlayer.nickname + " - [" + confirmPlayer.curLevel + "]\nIs Causing Trouble";

            confirmPlayerBtn.onClick.AddListener(() =>
            {
                sendReport(confirmPlayer);
            });

            Zalritor.UI.Modal.UiModalScope.MoveTopFocus(confirmPlayerBtn.gameObject);
        }

        void sendReport(Player reportPlayer)
        {
            Game.s.inform("Reporting " + reportPlayer.nickname);

            reportPlayer.GetComponent<HackOff>().sendReport("cheating");
            // Marking the player reported makes the next showMainPanel list them as reported and
            // disabled.
            reportPlayer.reported = true;

            OnClose.Invoke();
        }

    }
}
