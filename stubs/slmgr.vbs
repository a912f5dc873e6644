# Stands in for Windows' slmgr.vbs, run by the stand-in cscript: "/skms HOST" keeps HOST in a file
# beside this script; "/ato" stands for the KMS licence server's answer and always refuses.
import os
import sys

store = os.path.join(os.path.dirname(os.path.abspath(__file__)), "slmgr.kms")
args = sys.argv[1:]
if args[:1] == ["/skms"] and len(args) == 2:
    with open(store, "w") as f:
        f.write(args[1])
    print(f"Key Management Service machine name set to {args[1]} successfully.")
elif args == ["/ato"]:
    host = open(store).read() if os.path.exists(store) else ""
    print(f"Error: 0xC004F074 No Key Management Service could be contacted at {host}; the product is not activated.")
else:
    print("Error: unknown option.")
    sys.exit(1)
