/*
 * Runs a Wi-Fi pairing session: it makes a random service name and six-digit password, shows them
 * as a QR code, then polls adb's mDNS list in the background until the phone appears. Polling has
 * two phases, first pairing with the endpoint advertised under the QR name, then connecting to the
 * connect endpoint on the same host, after which the device store is refreshed. A
 * CancellationTokenSource is shared by NewCode, Close and Stop. Each new code cancels the previous
 * watcher before starting its own, so only one loop drives Stage and StatusText at a time.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core.Enums;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Services;
using QRCoder;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;

namespace GalteNia.App.ViewModels;

/// <summary>
/// Pairs an Android phone over Wi-Fi without a cable: show a code, the phone scans it in
/// Settings → Developer options → Wireless debugging, and the resulting connect endpoint
/// lands in the My Device list.
/// </summary>
public sealed partial class WirelessPairViewModel : ObservableObject
{
    private readonly DialogService _dialogs;
    private readonly AdbClient _adb;
    private readonly DeviceStore _store;
    private CancellationTokenSource? _cts;
    private string _name = "";
    private string _password = "";

    [ObservableProperty] private BitmapSource? _qrImage;
    /// <summary>
    /// Stage is the single source for the busy, done and failed flags, which refresh whenever it
    /// changes.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsBusy), nameof(IsDone), nameof(IsFailed))] private PairStage _stage;
    [ObservableProperty] private string _statusText = "";

    public WirelessPairViewModel(DialogService dialogs, AdbClient adb, DeviceStore store)
    {
        _dialogs = dialogs;
        _adb = adb;
        _store = store;
        // A code is generated and watching starts as soon as the view model exists.
        NewCode();
    }

    public bool IsBusy => Stage is PairStage.Waiting or PairStage.Pairing or PairStage.Connecting;
    public bool IsDone => Stage == PairStage.Connected;
    public bool IsFailed => Stage == PairStage.Failed;

    /// <summary>Renders the pairing QR to a PNG byte array.</summary>
    public static byte[] QrPng(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var qr = new PngByteQRCode(data);
        // Each QR module becomes a 12×12 pixel square.
        return qr.GetGraphic(pixelsPerModule: 12);
    }

    [RelayCommand]
    private void NewCode()
    {
        // Stops the old watcher so it cannot pair with the old name or change status after the new
        // code is shown.
        _cts?.Cancel();
        // Name is "galtenia-" plus 6 lowercase hex chars from 3 random bytes, e.g.
        // "galtenia-a3f01c"; phase 1 matches the mDNS service name to it, so each code only pairs
        // its own phone.
        _name = "galtenia-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant();
        // The upper bound is exclusive, so the password always has six digits, from 100000 to
        // 999999.
        _password = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(System.Globalization.CultureInfo.InvariantCulture);

        var png = QrPng(AdbClient.PairingQrText(_name, _password));
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes the PNG during EndInit, so the stream is not needed afterwards.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(png);
        bmp.EndInit();
        // Freezing makes the image immutable, so it can be handed to bindings from any thread.
        bmp.Freeze();
        QrImage = bmp;

        Stage = PairStage.Waiting;
        StatusText = Loc.T("Waiting for the phone to scan the code…");
        _cts = new CancellationTokenSource();
        // The task is not awaited. Progress reaches the UI only through Stage and StatusText.
        _ = WatchAsync(_cts.Token);
    }

    [RelayCommand]
    private void Close()
    {
        _cts?.Cancel();
        // The dialog result is true only if the phone ended up connected.
        _dialogs?.Close(Stage == PairStage.Connected);
    }

    /// <summary>
    /// Cancels watching without closing the dialog.
    /// </summary>
    public void Stop() => _cts?.Cancel();

    private async Task WatchAsync(CancellationToken ct)
    {
        // Each code is watched for three minutes. With the 1.5 s pause, that is at most about 120
        // mDNS polls.
        var deadline = DateTime.UtcNow.AddMinutes(3);
        string? pairedHost = null;

        try
        {
            while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
            {
                var services = await _adb.MdnsServicesAsync(ct);

                // Phase 1 — the phone offers its pairing endpoint under our QR name.
                if (pairedHost is null)
                {
                    var pairing = services.FirstOrDefault(s => s.Type == "_adb-tls-pairing._tcp" && s.Name == _name);
                    if (pairing is not null)
                    {
                        Stage = PairStage.Pairing;
                        StatusText = Loc.T("Pairing with the phone…");
                        var paired = await _adb.PairAsync(pairing.Endpoint, _password, ct);
                        // A failed pairing ends this watcher, and only a new code starts another.
                        if (paired.IsFailure)
                        {
                            Stage = PairStage.Failed;
                            StatusText = Loc.F("Pairing failed: {0}", paired.Error ?? "");
                            return;
                        }
                        // Keeps everything before the last colon, e.g. "phone-host:41234" gives
                        // "phone-host", so phase 2 can match the connect service on the same host
                        // but a different port.
                        pairedHost = pairing.Endpoint[..pairing.Endpoint.LastIndexOf(':')];
                        Stage = PairStage.Connecting;
                        StatusText = Loc.T("Paired. Connecting…");
                    }
                }
                else
                {
                    // Phase 2 — the phone advertises its connect endpoint on the same host.
                    var connect = services.FirstOrDefault(s =>
                        s.Type == "_adb-tls-connect._tcp" && s.Endpoint.StartsWith(pairedHost + ":", StringComparison.Ordinal));
                    // A missing service or a failed connect just lets the loop poll again until
                    // the deadline.
                    if (connect is not null && (await _adb.ConnectAsync(connect.Endpoint, ct)).IsSuccess)
                    {
                        Stage = PairStage.Connected;
                        StatusText = Loc.T("Connected over Wi-Fi. The phone is now in My Device.");
                        // Refreshing the store lets the new device show up in the list.
                        await _store.RefreshAsync();
                        return;
                    }
                }

                // A cancelled wait ends the loop without marking the session failed.
                try { await Task.Delay(1500, ct); } catch (OperationCanceledException) { return; }
            }

            // Only a timeout is reported as failure. A cancelled watcher must not overwrite the
            // stage that a newer code has set.
            if (!ct.IsCancellationRequested)
            {
                Stage = PairStage.Failed;
                StatusText = Loc.T("No phone answered. Put the PC and the phone on the same Wi-Fi and try a new code.");
            }
        }
        catch (OperationCanceledException) { }
    }
}
