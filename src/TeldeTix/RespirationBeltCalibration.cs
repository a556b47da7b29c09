/*
 * Runs a respiration-belt calibration as a sequence of three dialogs driven by belt-tightness
 * readings from the connected client's generic device. Start shows the intro, and its OK button
 * subscribes to updates for the tightness measurement and asks the client to calibrate. A negative
 * reading shows the progress dialog; a non-negative one shows the result, where values above 1.0
 * count as too tight. Stop hides every dialog and removes the subscription. PassOnGUI must be
 * called in each GUI pass to draw whichever dialogs exist.
 */
namespace TeldeTix
{
    using Biofeedback;
    using Data;
    using global::UnityEngine;

    /// <summary>
    /// Encapsulates a dialog-based interactive calibration of a Respiration Belt.
    /// </summary>
    public sealed class RespirationBeltCalibration
    {
        /// <summary>
        /// Key for both the scalar channel and its update events; the handler ignores updates for
        /// any other key.
        /// </summary>
        public const string BeltTightnessMeasurementId = "RESPIRATIONBELT_TIGHTNESS";

        #region Dialogs
        private PrintingOptionsDialogTemplate introDialog, calibrationInProgressDialog, outroDialog;
        #endregion

        /// <summary>
        /// True between DoStart and Stop, so Stop removes the handler only when it was added.
        /// </summary>
        private bool started;
        /// <summary>
        /// Keeps a too-tight result sticky across later readings until Check Again, a new
        /// in-progress reading or Stop clears it.
        /// </summary>
        private bool beltWasTooTight = false;
        public void Start() {
            // Does nothing without a connected client, or while the intro is already on screen.
            if (SVClient.instance == null || !SVClient.instance.IsConnected()) {
                return;
            }
            if (introDialog != null && introDialog.IsShown) {
                return;
            }
            // The intro is built once and reused, and its OK button starts the measurement.
            if (introDialog == null) {
                introDialog = new PrintingOptionsDialogTemplate();
                introDialog.Title = "Respiration Belt";
                introDialog.Message = "If you are wearing the Respiration Belt, remove it.\n\nPlace the Respiration Belt on a table or other flat surface, the center of the belt should be loose(not at all stretched).\n\nPress OK to continue.";
                introDialog.AnchorRangedPos = new Vector2(0, 1);
                introDialog.AnchorType = TextAnchor.LowerLeft;
                introDialog.MessageFontSize = 16;
                introDialog.ButtonFontMaxSize = 14;
                introDialog.ContentAspectRatio = 1.33333337f;
                introDialog.ContentMinScreenWidthPercent = 0.44f;
                introDialog.TitleFontSize = 14;
                introDialog.AddButton("OK", () => {
                    DoStart();
                });
                introDialog.AddButton("Close", () => {
                    introDialog.Hide();
                });
            }
            // Stop ends any earlier run, including hiding the intro, before the intro is shown
            // again.
            Stop();
            introDialog.Show();
        }
        public void Stop() {
            if (introDialog != null) {
                introDialog.Hide();
            }
            if (calibrationInProgressDialog != null) {
                calibrationInProgressDialog.Hide();
            }
            if (outroDialog != null) {
                outroDialog.Hide();
            }
            beltWasTooTight = false;
            // Unsubscribes through the same event entry DoStart subscribed to.
            if (started) {
                started = false;
                SVClient.instance.GenericDevice.ScalarDataChannelEvents[BeltTightnessMeasurementId].Updated -= OnBeltTightnessDataChannelUpdated;
            }
        }
        private void ShowCalibrationInProgressDialog() {
            if (calibrationInProgressDialog == null) {
                calibrationInProgressDialog = new PrintingOptionsDialogTemplate();
                calibrationInProgressDialog.Title = "Respiration Belt";
                calibrationInProgressDialog.Message = "Calibrating ...";
                calibrationInProgressDialog.AnchorRangedPos = new Vector2(0, 1);
                calibrationInProgressDialog.AnchorType = TextAnchor.LowerLeft;
                calibrationInProgressDialog.MessageFontSize = 16;
                calibrationInProgressDialog.ButtonFontMaxSize = 14;
                calibrationInProgressDialog.ContentAspectRatio = 1.33333337f;
                calibrationInProgressDialog.ContentMinScreenWidthPercent = 0.28f;
                calibrationInProgressDialog.TitleFontSize = 14;
                calibrationInProgressDialog.MessageAlignment = TextAnchor.MiddleCenter;
            }
            calibrationInProgressDialog.Show();
        }
        private void ShowOutroDialog(float beltTightness) {
            // A reading of 1.2 marks the belt too tight and shows Check Again. A later reading of
            // 0.8 still reports too tight while beltWasTooTight is set.
            bool beltIsTooTight = beltTightness > 1.0f;
            if (outroDialog == null) {
                outroDialog = new PrintingOptionsDialogTemplate();
                outroDialog.Title = "Respiration Belt";
                outroDialog.AnchorRangedPos = new Vector2(0f, 1f);
                outroDialog.AnchorType = TextAnchor.LowerLeft;
                outroDialog.MessageFontSize = 16;
                outroDialog.ButtonFontMaxSize = 14;
                outroDialog.ContentAspectRatio = 1.33333337f;
                outroDialog.ContentMinScreenWidthPercent = 0.44f;
                outroDialog.TitleFontSize = 14;
                // Clears the sticky flag and re-reads the current value, so the result reports OK
                // if that value is now at most 1.0.
                outroDialog.AddButton("Check Again", () => {
                    beltWasTooTight = false;
                    ShowOutroDialog();
                });
                outroDialog.AddButtonSpacer();
                outroDialog.AddButton("Done", () => {
                    Stop();
                });
            }
            string message = "Place the Respiration Belt around the belly (abdomen) or chest. Attach the belt to itself loosely.\n\nTake a few deep breaths.If the yellow breathing line rises when you begin exhaling, or you see a message that the belt is too tight, loosen the belt.\n\nBELT TIGHTNESS: ";
            if (beltWasTooTight || beltIsTooTight) {
                beltWasTooTight = true;
                message += "TOO TIGHT. LOOSEN THE BELT THEN PRESS CHECK AGAIN.";
                // Index 0 is the Check Again button, the first one added.
                outroDialog.ShowButton(0);
            } else {
                message += "OK";
                outroDialog.HideButton(0);
            }
            outroDialog.Message = message;
            outroDialog.Show();
        }
        private void ShowOutroDialog() {
            // Shows nothing if the channel is missing, unset or still negative, leaving the
            // dialogs as they are.
            var dataChannel = SVClient.instance.GenericDevice.GetDataChannel(BeltTightnessMeasurementId);
            if (dataChannel != null && dataChannel.Value.IsSet) {
                float beltTightness = dataChannel.Value.Get(0f);
                if (beltTightness >= 0) {
                    ShowOutroDialog(beltTightness);
                }
            }
        }
        private void DoStart() {
            if (introDialog != null) {
                introDialog.Hide();
            }
            var device = SVClient.instance.GenericDevice;
            // Subscribes before calibration is requested, so updates that follow the request reach
            // the handler.
            device.ScalarDataChannelEvents[BeltTightnessMeasurementId].Updated += OnBeltTightnessDataChannelUpdated;
            var dataChannel = device.GetDataChannel(BeltTightnessMeasurementId);
            // A negative current value shows the progress dialog at once instead of waiting for
            // the first update.
            if (dataChannel != null && dataChannel.Value.IsSet) {
                if (dataChannel.Value.Get(0f) < 0) {
                    ShowCalibrationInProgressDialog();
                }
            }
            SVClient.instance.CalibrateRespirationBelt();
            started = true;
        }

        public void PassOnGUI() {
            if (introDialog != null) {
                introDialog.Render();
            }
            if (calibrationInProgressDialog != null) {
                calibrationInProgressDialog.Render();
            }
            if (outroDialog != null) {
                outroDialog.Render();
            }
        }

        private void OnBeltTightnessDataChannelUpdated(IDevice device, string measurementId, IDataChannel dataChannel, ScalarDataChannelUpdateFlag flags) {
            if (measurementId != BeltTightnessMeasurementId) {
                return;
            }
            // Proceeds only when flags contains the Data bit; OR-ing that bit in changes flags
            // whenever it is absent.
            if ((flags | ScalarDataChannelUpdateFlag.Data) != flags) {
                return;
            }
            if (!dataChannel.Value.IsSet) {
                return;
            }
            float beltTightness = dataChannel.Value.Get(0f);
            // A negative value means calibration is still running, so the result dialog is hidden
            // and the sticky flag cleared; the next result is then judged fresh.
            if (beltTightness < 0) {
                // in progress
                if (outroDialog != null) {
                    outroDialog.Hide();
                }
                beltWasTooTight = false;
                ShowCalibrationInProgressDialog();
            } else {
                // done
                if (calibrationInProgressDialog != null) {
                    calibrationInProgressDialog.Hide();
                }
                ShowOutroDialog(beltTightness);
            }
        }


    }
}
