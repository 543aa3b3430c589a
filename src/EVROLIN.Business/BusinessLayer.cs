/*
 * Reads and changes customer, country, code and company records in the XML tree held by DataStore.
 * Lookups run inside DataStore.Read and changes inside DataStore.Save, which both lock the root,
 * and Save also writes the whole tree to disk. Customers are keyed by MasterCustomerId plus
 * SubCustomerId. CreateNewUser spans two stores: it adds the Customer element first, then the SSO
 * account, and removes the Customer again if the SSO step fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using EVROLIN.Data;
using EVROLIN.Login.Controllers;
using PersonifyConnector;

namespace EVROLIN.Business
{
    public static class BusinessLayer
    {
        /// <summary>
        /// Returns null when nothing matches. Calling it inside Save is fine because the lock on
        /// the root is re-entrant.
        /// </summary>
        static XElement Customer(string masterCustomerId, int subCustomerId)
        {
            return DataStore.Read(() => DataStore.Root.Elements("Customer").FirstOrDefault(c => (string)c.Attribute("MasterCustomerId") == masterCustomerId && (int)c.Attribute("SubCustomerId") == subCustomerId));
        }

        static XElement Country(string country)
        {
            return DataStore.Read(() => DataStore.Root.Elements("Country").FirstOrDefault(c => (string)c.Attribute("Code") == country));
        }

        /// <summary>
        /// This is a lazy query with no lock of its own, so it must be enumerated inside
        /// DataStore.Read, as the ToList in Options does for its callers.
        /// </summary>
        static IEnumerable<XElement> Codes(string subsystem, string type)
        {
            return DataStore.Root.Elements("Code").Where(c => (string)c.Attribute("Subsystem") == subsystem && (string)c.Attribute("Type") == type);
        }

        static List<SELECTOPTION> Options(IEnumerable<XElement> codes)
        {
            return codes.Select(c => new SELECTOPTION { TEXT = (string)c.Attribute("Description"), VALUE = (string)c.Attribute("Code") }).ToList();
        }

        public static List<SELECTOPTION> GetPhoneCodes()
        {
            // A Country with Name France and PhoneCode 33 gives "France (+33)"; because .Value is
            // used, a Country lacking either attribute throws.
            return DataStore.Read(() => DataStore.Root.Elements("Country").Select(c => new SELECTOPTION { TEXT = c.Attribute("Name").Value + " (+" + c.Attribute("PhoneCode").Value + ")", VALUE = (string)c.Attribute("Code") }).ToList());
        }

        public static List<SELECTOPTION> GetCodes(string subsystem, string type)
        {
            return DataStore.Read(() => Options(Codes(subsystem, type)));
        }

        public static List<SELECTOPTION> GetSubCodes(string subsystem, string type, string code)
        {
            // Lists the SubCode children of the matching code, mapped like codes by their
            // Description and Code.
            return DataStore.Read(() => Options(Codes(subsystem, type).Where(c => (string)c.Attribute("Code") == code).Elements("SubCode")));
        }

        public static List<SELECTOPTION> GetCustomerAddressStructures(string country)
        {
            var c = Country(country);
            // Null means the country was not found, while a country without Address children gives
            // an empty list.
            return c == null ? null : Options(c.Elements("Address"));
        }

        public static SELECTOPTION GetCustomerPhoneStructures(string country)
        {
            var c = Country(country);
            return c == null ? null : new SELECTOPTION { TEXT = (string)c.Attribute("PhoneFormat"), VALUE = (string)c.Attribute("PhoneCode") };
        }

        public static List<Company> GetCompany(string prefix)
        {
            // The prefix match is ordinal and ignores case: "ab" finds "ABC Ltd", and an empty
            // prefix returns every company.
            return DataStore.Read(() => DataStore.Root.Elements("Company").Where(c => c.Attribute("Name").Value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(c => new Company { Id = (int)c.Attribute("Id"), CompanyName = (string)c.Attribute("Name"), companyMasterCustomerID = (string)c.Attribute("MasterCustomerId") }).ToList());
        }

        public static UserInfo CreateNewUser(string email, string username, string password, string sufix, string prefix, string firstname, string middlename,
            string lastname, string gender, string position, string jobtitle,
            string addresstype, string country, string address_1, string address_2,
            string address_3, string address_4, string city, string state, string postal_code, string location,
            string phone_country, string phone_country_code, string phone_area_code, string phone_number, string relatedMasterCustomerId, string company, out string errorMessage)
        {
            string id = null;
            DataStore.Save(() =>
            {
                // An exact, case-sensitive Email match stops the insert and leaves id null, which
                // is how the duplicate is reported below; Save still writes the file.
                if (DataStore.Root.Elements("Customer").Any(c => (string)c.Element("Email") == email))
                    return;
                // The new id is one above the largest MasterCustomerId attribute anywhere in the
                // tree, Company and Employer elements included, padded to nine digits, so
                // 000001234 gives 000001235. A tree with no such attribute makes Max throw.
                id = (DataStore.Root.Descendants().Attributes("MasterCustomerId").Max(a => long.Parse(a.Value)) + 1).ToString("D9");
                DataStore.Root.Add(new XElement("Customer", new XAttribute("MasterCustomerId", id), new XAttribute("SubCustomerId", 0), new XAttribute("Status", "ACTIVE"), new XAttribute("GDPR", false),
                    new XElement("Email", email), new XElement("Prefix", prefix), new XElement("FirstName", firstname), new XElement("MiddleName", middlename),
                    new XElement("LastName", lastname), new XElement("Suffix", sufix), new XElement("Gender", gender), new XElement("Position", position),
                    new XElement("JobTitle", jobtitle), new XElement("Company", company), new XElement("AddressType", addresstype), new XElement("Country", country),
                    new XElement("Address1", address_1), new XElement("Address2", address_2), new XElement("Address3", address_3), new XElement("Address4", address_4),
                    new XElement("City", city), new XElement("State", state), new XElement("PostalCode", postal_code), new XElement("Location", location),
                    new XElement("PhoneCountry", phone_country), new XElement("PhoneCountryCode", phone_country_code), new XElement("PhoneAreaCode", phone_area_code),
                    new XElement("PhoneNumber", phone_number)));
            });
            if (id == null)
            {
                errorMessage = "Duplicate Customer Found";
                return null;
            }
            // The SSO identifier adds sub id 0, as in 000001235|0. A false result from CreateUser
            // becomes the error "SSO" and undoes the insert.
            errorMessage = SSOProvider.CreateUser(username, password, email, id + "|0") ? null : "SSO";
            if (errorMessage != null)
                DataStore.Save(() => Customer(id, 0).Remove());
            // This is also returned after an SSO failure, so callers must check errorMessage.
            return new UserInfo { MasterCustomerId = id };
        }

        public static void SaveEmployer(string masterCustomerId, int subCustomerId, int relatedSubCustomerId, string relatedMasterCustomerId, string relatedName,
            DateTime beginDate, DateTime endDate, string jobTitle, string department, string phone, string email, bool primaryEmployer)
        {
            // Each call appends a new Employer; no existing one is updated, and the customer's
            // existence is not checked.
            DataStore.Save(() => DataStore.Root.Add(new XElement("Employer", new XAttribute("MasterCustomerId", masterCustomerId), new XAttribute("SubCustomerId", subCustomerId),
                new XAttribute("RelatedMasterCustomerId", relatedMasterCustomerId), new XAttribute("RelatedSubCustomerId", relatedSubCustomerId),
                new XAttribute("Name", relatedName), new XAttribute("BeginDate", beginDate), new XAttribute("EndDate", endDate), new XAttribute("Primary", primaryEmployer),
                new XElement("JobTitle", jobTitle), new XElement("Department", department), new XElement("Phone", phone), new XElement("Email", email))));
        }

        public static bool IsCustomerActive(string masterCustomerId, int subCustomerId, out string busRule)
        {
            var customer = Customer(masterCustomerId, subCustomerId);
            // busRule is the BusRule of the customer's Country, or an empty string when the
            // customer, the country or the attribute is missing. Only a Status of ACTIVE counts as
            // active.
            busRule = (string)Country((string)customer?.Element("Country"))?.Attribute("BusRule") ?? "";
            return (string)customer?.Attribute("Status") == "ACTIVE";
        }

        public static bool GetGDPR(string masterCustomerId, int subCustomerId)
        {
            var customer = Customer(masterCustomerId, subCustomerId);
            // An unknown customer gives false, and one without a GDPR attribute makes the bool
            // cast throw.
            return customer != null && (bool)customer.Attribute("GDPR");
        }

        public static bool SaveGDPR(string masterCustomerId, int subCustomerId)
        {
            var customer = Customer(masterCustomerId, subCustomerId);
            if (customer == null)
                return false;
            // Persists the whole tree; nothing in this class clears the flag again.
            DataStore.Save(() => customer.SetAttributeValue("GDPR", true));
            return true;
        }
    }
}
