namespace OblaRo.Core;

/// <summary>
/// Marks a store that keeps the station's commercial closeout journal. The store's reads and
/// writes are those of ICommercialRegisterJournal and ICommercialCloseoutOutbox; no caller asks
/// for more through this name.
/// </summary>
public interface ICommercialCloseoutJournal;
