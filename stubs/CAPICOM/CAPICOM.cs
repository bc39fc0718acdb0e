/*
 * Stand-in for the CAPICOM COM library, which only Windows has and no registry serves. It holds only
 * the members that src/ConsoleApplication4.cs calls and works over .NET's X509Store of the current
 * user (Mono keeps it under $XDG_CONFIG_HOME/.mono). Select, CAPICOM's choice dialog, lists the
 * certificates on standard error and reads the chosen number from standard input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace CAPICOM
{
    public enum CAPICOM_STORE_LOCATION
    {
        CAPICOM_CURRENT_USER_STORE = 2
    }

    [Flags]
    public enum CAPICOM_STORE_OPEN_MODE
    {
        CAPICOM_STORE_OPEN_MAXIMUM_ALLOWED = 2,
        CAPICOM_STORE_OPEN_EXISTING_ONLY = 128
    }

    public enum CAPICOM_CERT_INFO_TYPE
    {
        CAPICOM_CERT_INFO_SUBJECT_SIMPLE_NAME = 0
    }

    public class Certificate
    {
        private readonly X509Certificate2 certificate;

        public Certificate(X509Certificate2 certificate)
        {
            this.certificate = certificate;
        }

        public DateTime ValidToDate
        {
            get { return certificate.NotAfter; }
        }

        public string GetInfo(CAPICOM_CERT_INFO_TYPE infoType)
        {
            return certificate.GetNameInfo(X509NameType.SimpleName, false);
        }
    }

    public interface Certificates : IEnumerable
    {
        int Count { get; }
        object this[int index] { get; }
        void Clear();
        void Add(Certificate certificate);
        Certificates Select(string title, string displayString, bool multiSelect);
    }

    public class CertificatesClass : Certificates
    {
        private readonly List<Certificate> items = new List<Certificate>();

        public int Count
        {
            get { return items.Count; }
        }

        // CAPICOM collections are 1-based.
        public object this[int index]
        {
            get { return items[index - 1]; }
        }

        public void Clear()
        {
            items.Clear();
        }

        public void Add(Certificate certificate)
        {
            items.Add(certificate);
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        /// <summary>
        /// An empty line or the end of input is a cancelled dialog and gives an empty collection; a
        /// choice that is not a number or not in the list throws.
        /// </summary>
        public Certificates Select(string title, string displayString, bool multiSelect)
        {
            for (int i = 0; i < items.Count; i++)
            {
                Console.Error.WriteLine("{0}. {1} (valid to {2:yyyy-MM-dd})", i + 1,
                    items[i].GetInfo(CAPICOM_CERT_INFO_TYPE.CAPICOM_CERT_INFO_SUBJECT_SIMPLE_NAME), items[i].ValidToDate);
            }
            Console.Error.Write("Certificate number: ");
            string line = Console.In.ReadLine();
            var chosen = new CertificatesClass();
            if (!string.IsNullOrWhiteSpace(line))
            {
                chosen.Add((Certificate) this[int.Parse(line.Trim())]);
            }
            return chosen;
        }
    }

    public class StoreClass
    {
        private readonly CertificatesClass certificates = new CertificatesClass();
        private X509Store store;

        public Certificates Certificates
        {
            get { return certificates; }
        }

        public void Open(CAPICOM_STORE_LOCATION storeLocation, string storeName, CAPICOM_STORE_OPEN_MODE openMode)
        {
            OpenFlags flags = OpenFlags.ReadOnly;
            if ((openMode & CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_MAXIMUM_ALLOWED) != 0)
            {
                flags = OpenFlags.MaxAllowed;
            }
            if ((openMode & CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_EXISTING_ONLY) != 0)
            {
                flags |= OpenFlags.OpenExistingOnly;
            }
            store = new X509Store(storeName, StoreLocation.CurrentUser);
            store.Open(flags);
            certificates.Clear();
            foreach (X509Certificate2 certificate in store.Certificates)
            {
                certificates.Add(new Certificate(certificate));
            }
        }

        public void Close()
        {
            store.Close();
        }
    }
}
