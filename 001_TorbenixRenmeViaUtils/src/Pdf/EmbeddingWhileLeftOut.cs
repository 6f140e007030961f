// Only while Pdf/Embedding.cs is left out of the build (see the project file): its GenerateUniqueAcroFieldName,
// which FormData (SignatureField) calls, taken as it is. Delete this file when Embedding.cs is built.
using System;

namespace Torbenix.RenmeVia.Utils.Pdf
{
	public static class Embedding
	{
		public static string GenerateUniqueAcroFieldName(string proposedAcroFieldName, string signatureGuid, string signatureIdentifier, string signatureLabel)
		{
			string uniqueName;
			if (string.IsNullOrEmpty(proposedAcroFieldName))
			{
				if (!Guid.TryParse(signatureGuid, out Guid sigGuid) || sigGuid.Equals(Guid.Empty))
				{
					sigGuid = Guid.NewGuid();
				}

				string sigIdentifier = string.IsNullOrEmpty(signatureIdentifier) ? string.Empty : signatureIdentifier + ", ";
				string sigLabel = string.IsNullOrEmpty(signatureLabel) ? string.Empty : signatureLabel + " ";
				uniqueName = string.Format("{0}({1}{2})", sigLabel, sigIdentifier, sigGuid);
			}
			else
			{
				uniqueName = proposedAcroFieldName + " (" + signatureGuid + ")";
			}

			return uniqueName.Replace(".", "_");
		}
	}
}
