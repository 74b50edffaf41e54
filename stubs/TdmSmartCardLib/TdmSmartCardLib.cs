// Stand-in for the drive service's smart-card library (interop namespace TdmSmartCardLib) and the
// readers behind it: the readers and inserted cards in $SECURITY_STUBS_HOME/smartcard.xml
// (example: examples/data/016_smartcard.xml). A card has a type (255: unknown), a name, its CSP,
// unique data (CHUID), a PIN (hash) with its remaining tries, and certificates (DER) by container.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using SecurityStubs;

namespace TdmSmartCardLib
{
    public class CardCertificate
    {
        [XmlAttribute] public string Container;
        [XmlText] public string Der;
    }

    public class Card
    {
        [XmlAttribute] public string Name, Csp, UniqueData, PinHash;
        [XmlAttribute] public int Type = 255, PinTries = 3;
        [XmlElement("Certificate")] public List<CardCertificate> Certificates = new List<CardCertificate>();
    }

    public class Reader
    {
        [XmlAttribute] public string Name;
        public Card Card;
    }

    public class SmartCardState
    {
        public const string File = "smartcard.xml";
        public List<Reader> Readers = new List<Reader>();

        internal static Card CardIn(string reader)
        {
            Reader r = StubStore.Load<SmartCardState>(File).Readers.FirstOrDefault(x => x.Name == reader);
            if (r == null) throw new COMException("unknown reader " + reader, SCARD_E_UNKNOWN_READER);
            if (r.Card == null) throw new COMException("no card in " + reader, SCARD_E_NO_SMARTCARD);
            return r.Card;
        }

        internal const int SCARD_E_UNKNOWN_READER = unchecked((int)0x80100009);
        internal const int SCARD_E_NO_SMARTCARD = unchecked((int)0x8010000C);
        internal const int SCARD_E_NOT_READY = unchecked((int)0x80100010);
    }

    public interface IWinSCardHelper
    {
        string[] CardReaders { get; }
        string[] CardReadersWithCardInserted { get; }
        void ConnectToCard(string readerName);
        void DisconnectFromCard();
        int SmartCardType { get; }
        string ConnectedCardName { get; }
        string ConnectedCardCspName { get; }
        byte[] UniqueCardData { get; }
    }

    public interface WinSCardHelper : IWinSCardHelper
    {
    }

    public class WinSCardHelperClass : WinSCardHelper
    {
        Card connected;

        public string[] CardReaders => StubStore.Load<SmartCardState>(SmartCardState.File).Readers.Select(r => r.Name).ToArray();
        public string[] CardReadersWithCardInserted => StubStore.Load<SmartCardState>(SmartCardState.File).Readers.Where(r => r.Card != null).Select(r => r.Name).ToArray();
        public void ConnectToCard(string readerName) => connected = SmartCardState.CardIn(readerName);
        public void DisconnectFromCard() => connected = null;

        Card Connected => connected ?? throw new COMException("not connected to a card", SmartCardState.SCARD_E_NOT_READY);
        public int SmartCardType => Connected.Type;
        public string ConnectedCardName => Connected.Name;
        public string ConnectedCardCspName => Connected.Csp;
        public byte[] UniqueCardData => Connected.UniqueData == null ? null : Convert.FromBase64String(Connected.UniqueData);
    }

    public interface ICapiHelper
    {
        void ConnectToCard(string readerName, string cspName);
        object EnumerateCertificates(ref string[] containers);
        bool VerifyPin(string pin);
        void Disconnect();
    }

    public class CapiHelperClass : ICapiHelper
    {
        const int NTE_PROV_TYPE_NOT_DEF = unchecked((int)0x80090017);
        string reader;

        /// <summary>Opens the card through its CSP; another CSP cannot read it.</summary>
        public void ConnectToCard(string readerName, string cspName)
        {
            if (SmartCardState.CardIn(readerName).Csp != cspName) throw new COMException(cspName + " does not serve the card", NTE_PROV_TYPE_NOT_DEF);
            reader = readerName;
        }

        Card Card => SmartCardState.CardIn(reader ?? throw new COMException("not connected to a card", SmartCardState.SCARD_E_NOT_READY));

        /// <summary>The certificates (DER, as byte[]) and, in containers, the key container of each.</summary>
        public object EnumerateCertificates(ref string[] containers)
        {
            Card card = Card;
            containers = card.Certificates.Select(c => c.Container).ToArray();
            return card.Certificates.Select(c => (object)Convert.FromBase64String(c.Der)).ToArray();
        }

        /// <summary>A wrong PIN uses up a try; with none left the card is blocked and refuses every PIN.</summary>
        public bool VerifyPin(string pin)
        {
            string name = reader ?? throw new COMException("not connected to a card", SmartCardState.SCARD_E_NOT_READY);
            return StubStore.Update<SmartCardState, bool>(SmartCardState.File, s =>
            {
                Card card = s.Readers.First(r => r.Name == name).Card;
                if (card.PinTries <= 0) return false;
                if (card.PinHash == StubStore.Hash(pin)) { card.PinTries = 3; return true; }
                card.PinTries--;
                return false;
            });
        }

        public void Disconnect() => reader = null;
    }
}
