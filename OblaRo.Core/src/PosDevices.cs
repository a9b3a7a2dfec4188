/*
 * Declares device contracts and their enums: a Bluetooth printer connection that writes bytes and
 * returns a uint, a serial port with open, read, write and discard-input calls, and fingerprint
 * access and reader interfaces that load candidates for a FingerprintPurpose and identify one as a
 * nullable int.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace OblaRo.Core;
public enum BluetoothPrinterPhase{Discovery,Pairing,Connection,Printing}
public enum CustomerScreenCheckoutStage{TipSelection,CustomTip,Signature,Accepted,Cancelled}
public enum JaltaVikMode{Server,NetworkClient,SyncServer,ReplicatedStation,SyncNetworkClient,LiquorDemo,SupermarketDemo,TobaccoDemo}
public enum FingerprintPurpose{SignIn,Manager,TimeClock}
public interface IBluetoothPrinterConnection:IDisposable{
/// <summary>
/// Every async member here takes its CancellationToken without a default, so each caller must pass
/// one.
/// </summary>
Task<uint>WriteAsync(byte[] bytes,CancellationToken cancellation);}
public interface IPosSerialPort:IDisposable{
void Open();
int Read(byte[] buffer);
void Write(string command);
void DiscardInput();}
public interface IFingerprintAccess{
Task<bool>IsFingerprintEnabledAsync(CancellationToken cancellation);
Task<IReadOnlyList<FingerprintCandidate>>LoadFingerprintsAsync(FingerprintPurpose purpose,CancellationToken cancellation);
Task<bool>ConfirmFingerprintAsync(FingerprintCandidate candidate,FingerprintPurpose purpose,CancellationToken cancellation);}
public interface IFingerprintReader{
Task<int?>IdentifyAsync(IReadOnlyList<FingerprintCandidate> candidates,IProgress<string> progress,CancellationToken cancellation);}
