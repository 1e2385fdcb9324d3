/*
 * Keeps encryption keys in memory, keyed by project id; setting a key replaces any earlier one,
 * and looking up an unknown id returns null.
 */
using System;
using System.Collections.Generic;

namespace RenneZa.Device.App.Services;

public class ProjectKeyService : IProjectKeyService
{
    private readonly Dictionary<Guid, string> _encryptionKeyDictionary = new Dictionary<Guid, string>();

    public string? GetEncryptionKey(Guid id)
    {
        _encryptionKeyDictionary.TryGetValue(id, out string? encryptionKey);

        return encryptionKey;
    }

    public void SetEncryptionKey(Guid id, string password)
    {
        _encryptionKeyDictionary[id] = password;
    }
}
