/*
 * Holds the caller's lock object from the start of a DbTransaction until it is committed or rolled
 * back, so only one thread at a time runs a transaction under that lock; disposing an unfinished
 * transaction rolls it back first.
 */
using System;
using System.Data.Common;
using System.Threading;

namespace Telvanex.Data;

/// <summary>
/// A thread-safe wrapper around DbTransaction.
/// </summary>
public class LockableTransaction : IDisposable
{
    private LockableTransaction(DbConnection connection, object ioLock)
    {
        this.connection = connection;
        this.ioLock = ioLock;
    }

    public static LockableTransaction BeginTransaction(DbConnection connection, object ioLock)
    {
        var result = new LockableTransaction(connection, ioLock);

        result.BeginTransaction();

        return result;
    }

    public void BeginTransaction()
    {
        Monitor.Enter(ioLock);

        try
        {
            this.transaction = this.connection.BeginTransaction();
            // Resetting both flags lets the instance be begun again after an earlier Commit or
            // Rollback.
            this.isCommited = false;
            this.isCompleted = false;
        }
        catch
        {
            // On failure the lock is released here, since no Commit or Rollback will follow to
            // release it.
            Monitor.Exit(ioLock);

            throw;
        }
    }

    public void Commit()
    {
        try
        {
            this.transaction.Commit();
            this.isCommited = true;
        }
        finally
        {
            this.isCompleted = true;
            // This runs even when Commit throws, and Monitor.Exit requires the same thread that
            // called BeginTransaction.
            Monitor.Exit(ioLock);
        }
    }

    public void Rollback()
    {
        try
        {
            this.transaction.Rollback();
            this.isCommited = false;
        }
        finally
        {
            this.isCompleted = true;
            Monitor.Exit(ioLock);
        }
    }

    ~LockableTransaction()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // A failed Commit also sets isCompleted, so it is not followed by a Rollback here.
            if (!isCommited && !isCompleted)
            {
                this.Rollback();
            }

            transaction?.Dispose();
        }

        GC.SuppressFinalize(true);
    }

    private readonly DbConnection connection;
    private readonly object ioLock;
    private DbTransaction transaction;
    private bool isCommited;
    private bool isCompleted;
}
