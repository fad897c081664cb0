/*
 * Data contracts that describe a POS transaction for serialization. Transaction groups header,
 * merchant, device, transaction-data, level-3 and EMV-tag sections, while TransactionRequest
 * carries many of the same fields in one flat list. Every amount, flag and code is held as a
 * string, so numeric values are formatted before they are assigned, as TransactionDataHelper does
 * for level-3 items.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using SdkWsWrapper.WebSocket.Requests;
using static RENBEREN.Device.Data.DeviceDataContracts;

namespace SdkWsWrapper.pos.data
{
	/// <summary>
	/// Holds the level-3 line items referenced by Transaction.level_3.
	/// </summary>
	public class Level3
	{
		[DataMember]
		public List<Level3Item> items;

		public Level3() { }
	}

	/// <summary>
	/// One level-3 line item in which every value is a string; the MaxLength attributes are checked
	/// only when DataAnnotations validation is run, not on assignment or serialization.
	/// </summary>
	[DataContract]
	public class Level3Item
	{
		[DataMember]
		[System.ComponentModel.DataAnnotations.MaxLength(35)]
		public string itemDesc { get; set; }

		[DataMember]
		[System.ComponentModel.DataAnnotations.MaxLength(12)]
		public string unitOfMeasure { get; set; }

		/// <summary>
		/// Thirteen characters fit a two-decimal value such as "1234567890.12".
		/// </summary>
		[DataMember]
		[System.ComponentModel.DataAnnotations.MaxLength(13)]
		public string price { get; set; }

		[DataMember]
		[System.ComponentModel.DataAnnotations.MaxLength(13)]
		public string quantity { get; set; }

		[DataMember]
		[System.ComponentModel.DataAnnotations.MaxLength(15)]
		public string productCode { get; set; }

		[DataMember]
		[System.ComponentModel.DataAnnotations.MaxLength(12)]
		public string itemDiscountAmount { get; set; }

		/// <summary>
		/// Six characters fit a two-decimal rate up to "999.99".
		/// </summary>
		[DataMember]
		[System.ComponentModel.DataAnnotations.MaxLength(6)]
		public string itemDiscountRate { get; set; }
	}

	/// <summary>
	/// Container for the nested contract classes of a full transaction; the outer class itself
	/// holds no data.
	/// </summary>
	public class TransactionDataContracts
	{
		public TransactionDataContracts()
		{

		}

		/// <summary>
		/// Root of a transaction message; its sections are internal fields, so only code in this
		/// assembly can fill them, while DataMember still lets the data contract serializer write
		/// them.
		/// </summary>
		[DataContract]
		public class Transaction
		{
			[DataMember]
			internal Header header;
			[DataMember]
			internal MerchantData merchantData;
			[DataMember]
			internal DeviceInfo deviceInfo;
			[DataMember]
			internal TransactionData transactionData;
			[DataMember]
			internal Level3 level_3;
			[DataMember]
			internal EMVTags emvTags;
		}

		/// <summary>
		/// Fields describing the transaction as a whole: company, transaction type and super type,
		/// and routing.
		/// </summary>
		[DataContract]
		internal class Header
		{
			[DataMember]
			internal String companyId;
			[DataMember]
			internal String transactionType;
			[DataMember]
			internal String transactionSuperType;
			[DataMember]
			internal String routing;
		}

		/// <summary>
		/// Identifies the merchant through its IDs, account and DBA name.
		/// </summary>
		[DataContract]
		internal class MerchantData
		{
			[DataMember]
			internal String mid;
			[DataMember]
			internal String tid;
			[DataMember]
			internal String bankId;
			[DataMember]
			internal String merchantDBA;
			[DataMember]
			internal String accountId;
		}

		/// <summary>
		/// Describes the terminal, the POS entry code and mode, and the names and versions of the
		/// POS and terminal applications.
		/// </summary>
		[DataContract]
		internal class DeviceInfo
		{
			[DataMember]
			internal String terminalType;
			[DataMember]
			internal String serialNumber;
			[DataMember]
			internal String posEntryCode;
			[DataMember]
			internal String posEntryMode;
			[DataMember]
			internal String posAppName;
			[DataMember]
			internal String posAppVersion;
			[DataMember]
			internal String terminalAppName;
			[DataMember]
			internal String terminalAppVersion;
		}

		/// <summary>
		/// Per-transaction values such as amounts, card data and indicators;
		/// AmountHelpers.FixAmount, for example, turns "12.5" into "12.50" before an amount is set
		/// here.
		/// </summary>
		[DataContract]
		public class TransactionData
		{
			[DataMember]
			internal String transId;
			[DataMember]
			internal String cardVerification;
			[DataMember]
			internal String reversalType;
			[DataMember]
			internal String purchaseId;
			[DataMember]
			internal String authCode;
			[DataMember]
			internal String partialApproval;
			[DataMember]
			internal String nmiCode;
			[DataMember]
			internal String stin;
			[DataMember]
			internal String amount;
			[DataMember]
			internal String adjustedAmount;
			[DataMember]
			internal String tax;
			[DataMember]
			internal String tip;
			[DataMember]
			internal String convenienceFee;
			[DataMember]
			internal String serviceCharge;
			[DataMember]
			internal String cashBack;
			[DataMember]
			internal String taxFlag;
			[DataMember]
			internal String emvReader;
			[DataMember]
			internal String fallback;
			[DataMember]
			internal String purchaseCard;
			[DataMember]
			internal String trackData;
			[DataMember]
			internal String KSN;
			[DataMember]
			internal String keySlot;
			[DataMember]
			internal String pin;
			[DataMember]
			internal String pinKSN;
			[DataMember]
			internal String cvv2;
			[DataMember]
			internal String expDate;
			[DataMember]
			internal String zipCode;
			[DataMember]
			internal String street;
			[DataMember]
			internal String additionalData;
			[DataMember]
			internal String saf_indicator;
			[DataMember]
			internal String cat_indicator;
			[DataMember]
			internal String downgraded;
		}
	}

	/// <summary>
	/// Flat request whose fields all also appear in one of Transaction's sections, with no nesting.
	/// </summary>
	[DataContract]
	public class TransactionRequest
	{
		[DataMember]
		internal String companyId;
		[DataMember]
		internal String transactionType;
		[DataMember]
		internal String transactionSuperType;
		[DataMember]
		internal String amount;
		[DataMember]
		internal String keySlot;
		[DataMember]
		internal String merchantDBA;
		[DataMember]
		internal String fallback;
		[DataMember]
		internal String reversalType;
		[DataMember]
		internal String stin;
		[DataMember]
		internal String transId;
		[DataMember]
		internal String mid;
		[DataMember]
		internal String tid;
		[DataMember]
		internal String bankId;
		[DataMember]
		internal String cashBack;
		[DataMember]
		internal String purchaseId;
		[DataMember]
		internal String authCode;
		[DataMember]
		internal String partialApproval;
		[DataMember]
		internal String nmiCode;
		[DataMember]
		internal String adjustedAmount;
		[DataMember]
		internal String tax;
		[DataMember]
		internal String tip;
		[DataMember]
		internal String convenienceFee;
		[DataMember]
		internal String serviceCharge;
		[DataMember]
		internal String taxFlag;
		[DataMember]
		internal String purchaseCard;
		[DataMember]
		internal String zipCode;
		[DataMember]
		internal String street;
		[DataMember]
		internal String additionalData;
		[DataMember]
		internal String saf_indicator;
		[DataMember]
		internal String cat_indicator;
		/// <summary>
		/// Routing sits at the top level here, while in Transaction it lives in Header.
		/// </summary>
		[DataMember]
		internal String routing;
	}
}
