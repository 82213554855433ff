using System.Globalization;
using System.Security.Cryptography;
using System.IO;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using QRCoder;
using GalteNia.Core.Common;
using GalteNia.Devices;
using GalteNia.Devices.Adb;

namespace GalteNia.App.ViewModels;

/// <summary>
/// Android 11+ Wireless debugging: the PC prints a
/// `WIFI:T:ADB;S:<name>;P:<password>;;` QR, the phone scans it from Settings ›
/// Developer options › Wireless debugging, advertises over mDNS, and we pair then
/// connect to whatever endpoint the phone chose. No USB, no IP typed anywhere.
/// </summary>
public sealed partial class WirelessPairViewModel : ObservableObject
{
    private readonly DialogService _dialogs;
    private readonly AdbClient _adb;
    private readonly DeviceStore _store;

    private string _name = "", _password = "";
    private CancellationTokenSource? _cts;

    [ObservableProperty] private BitmapSource? _qrImage;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsBusy), nameof(IsDone), nameof(IsFailed))] private PairStage _stage;
    [ObservableProperty] private string _statusText = "";

    public WirelessPairViewModel(DialogService dialogs, AdbClient adb, DeviceStore store)
    {
        _dialogs = dialogs;
        _adb = adb;
        _store = store;
        NewCode();
    }

    public bool IsBusy => Stage is PairStage.Waiting or PairStage.Pairing or PairStage.Connecting;
    public bool IsDone => Stage == PairStage.Connected;
    public bool IsFailed => Stage == PairStage.Failed;

    /// <summary>QR of an already-formed ADB pairing string — split out so the byte
    /// format stays unit-testable without a dialog.</summary>
    public static byte[] QrPng(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data);
        return png.GetGraphic(12);
    }

    [RelayCommand]
    private void NewCode()
    {
        // A fresh service name each time, so a scan from this dialog is unmistakably
        // the phone pairing *this* PC and not something already paired.
        _cts?.Cancel();
        // Three random bytes give six lowercase hex characters, e.g. "galtenia-3fa09c". The
        // mDNS match below compares against this exact name.
        _name = $"galtenia-{Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant()}";
        // The upper bound is exclusive, so the password is always six digits, from 100000 to
        // 999999.
        _password = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString(CultureInfo.InvariantCulture);

        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes the stream during EndInit, so the MemoryStream is not read again. Freeze
        // lets the bitmap cross threads.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(QrPng(AdbClient.PairingQrText(_name, _password)));
        bmp.EndInit();
        bmp.Freeze();
        QrImage = bmp;
        Stage = PairStage.Waiting;
        StatusText = Loc.T("Waiting for the phone to scan the code…");

        // Each code gets its own token. The previous watcher was cancelled above and stops at its
        // next await.
        _cts = new CancellationTokenSource();
        _ = WatchAsync(_cts.Token);
    }

    [RelayCommand]
    private void Close()
    {
        _cts?.Cancel();
        // The dialog result is true only when the phone ended up connected.
        _dialogs?.Close(Stage == PairStage.Connected);
    }

    public void Stop() => _cts?.Cancel();

    private async Task WatchAsync(CancellationToken ct)
    {
        // The deadline is only checked between polls, so a pair or connect that is already running
        // can finish after three minutes.
        var deadline = DateTime.UtcNow.AddMinutes(3);
        string? pairedHost = null;
        try
        {
            while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
            {
                var advertised = await _adb.MdnsServicesAsync(ct);

                // There are two phases. While pairedHost is null, only the pairing service named
                // for this code counts. After that, only connect services on the same host count.
                if (pairedHost is null)
                {
                    var pairing = advertised.FirstOrDefault(s =>
                        s.Type == "_adb-tls-pairing._tcp" && s.Name == _name);
                    if (pairing is not null)
                    {
                        Stage = PairStage.Pairing;
                        StatusText = Loc.T("Pairing with the phone…");
                        var paired = await _adb.PairAsync(pairing.Endpoint, _password, ct);
                        if (paired.IsFailure)
                        {
                            Stage = PairStage.Failed;
                            StatusText = Loc.F("Pairing failed: {0}", UserText.Reason(paired.Error));
                            return;
                        }
                        // Same host; the connect port is advertised separately below.
                        pairedHost = pairing.Endpoint[..pairing.Endpoint.LastIndexOf(':')];
                        Stage = PairStage.Connecting;
                        StatusText = Loc.T("Paired. Connecting…");
                    }
                }
                else
                {
                    var connect = advertised.FirstOrDefault(s =>
                        s.Type == "_adb-tls-connect._tcp" && s.Endpoint.StartsWith(pairedHost + ":", StringComparison.Ordinal));
                    // A failed connect is not final. Polling continues until the deadline, since
                    // the connect service can appear or settle later.
                    if (connect is not null && (await _adb.ConnectAsync(connect.Endpoint, ct)).IsSuccess)
                    {
                        Stage = PairStage.Connected;
                        StatusText = Loc.T("Connected over Wi-Fi. The phone is now in My Device.");
                        await _store.RefreshAsync();
                        return;
                    }
                }

                // Polls run 1.5 s apart. Cancellation throws here and is caught below.
                await Task.Delay(TimeSpan.FromMilliseconds(1500), ct);
            }

            // A cancelled watcher leaves Stage alone, because NewCode may already have set Waiting
            // for its replacement.
            if (!ct.IsCancellationRequested)
            {
                Stage = PairStage.Failed;
                StatusText = Loc.T("No phone answered. Put the PC and the phone on the same Wi-Fi and try a new code.");
            }
        }
        catch (OperationCanceledException) { /* user closed */ }
    }
}
