/*
 * QR scanner contract: start and stop scanning, raise captured payloads as raw strings, accept
 * manual submissions, decode payloads, and build demo payloads that take a signing secret.
 */
using System;
using SalonCheckin.Models;

namespace SalonCheckin.Services.Interfaces;

public interface IQRScanService
{
    bool IsScanning { get; }
    event EventHandler<string>? QrPayloadCaptured;
    void StartScanning();
    void StopScanning();
    void SubmitRawPayload(string rawPayload);
    QrDecodeResult Decode(string rawPayload);
    string CreateDemoPayload(string phone, string name, string clientId, string signingSecret);
}
