/*
 * Exposes the library's public operations as static methods over internal helpers: key handling,
 * the text used to publish a key, signing, verification and RFC 3161 timestamping. Signing hashes
 * content with SHA-512 and passes the digest to Core.Sign, which yields one record line; that line
 * is either appended to a sidecar or inserted into a container through Embed. Verification first
 * picks the signed target, which is an explicit sidecar or the content and payload extracted from
 * a container. It then either checks each record against the key it encloses, or runs a
 * Core.Verifier whose DNS, HTTPS, timestamp and policy hooks the caller can replace. Timestamping
 * is a sequence of three calls: TimestampRequest builds a request for a selected record,
 * FetchTimestamp posts it, and TimestampAttach validates the reply and appends it as a tst field,
 * re-embedding when the target was a container. The class has no mutable fields; its static
 * readonly lists are built once from Alg, Embed and Doh.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Altevio;

/// <summary>Signing, verification and timestamping entry points of the ALTEVIO library</summary>
public static class Altevio {
    /// <summary>ALTEVIO protocol version</summary>
    public const string Version = "0.2.0";

    /// <summary>default signature algorithm</summary>
    public const string DefaultAlgorithm = "mldsa87";

    /// <summary>Default DNS over HTTPS resolver</summary>
    public const string DefaultResolver = "cloudflare";

    /// <summary>Root certificates of public timestamp authorities, in PEM form.</summary>
    public const string PublicTsaRootsPem = """

        -----BEGIN CERTIFICATE-----
        MIIF3jCCA8agAwIBAgIQAf1tMPyjylGoG7xkDjUDLTANBgkqhkiG9w0BAQwFADCB
        iDELMAkGA1UEBhMCVVMxEzARBgNVBAgTCk5ldyBKZXJzZXkxFDASBgNVBAcTC0pl
        cnNleSBDaXR5MR4wHAYDVQQKExVUaGUgVVNFUlRSVVNUIE5ldHdvcmsxLjAsBgNV
        BAMTJVVTRVJUcnVzdCBSU0EgQ2VydGlmaWNhdGlvbiBBdXRob3JpdHkwHhcNMTAw
        MjAxMDAwMDAwWhcNMzgwMTE4MjM1OTU5WjCBiDELMAkGA1UEBhMCVVMxEzARBgNV
        BAgTCk5ldyBKZXJzZXkxFDASBgNVBAcTC0plcnNleSBDaXR5MR4wHAYDVQQKExVU
        aGUgVVNFUlRSVVNUIE5ldHdvcmsxLjAsBgNVBAMTJVVTRVJUcnVzdCBSU0EgQ2Vy
        dGlmaWNhdGlvbiBBdXRob3JpdHkwggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIK
        AoICAQCAEmUXNg7D2wiz0KxXDXbtzSfTTK1Qg2HiqiBNCS1kCdzOiZ/MPans9s/B
        3PHTsdZ7NygRK0faOca8Ohm0X6a9fZ2jY0K2dvKpOyuR+OJv0OwWIJAJPuLodMkY
        tJHUYmTbf6MG8YgYapAiPLz+E/CHFHv25B+O1ORRxhFnRghRy4YUVD+8M/5+bJz/
        Fp0YvVGONaanZshyZ9shZrHUm3gDwFA66Mzw3LyeTP6vBZY1H1dat//O+T23LLb2
        VN3I5xI6Ta5MirdcmrS3ID3KfyI0rn47aGYBROcBTkZTmzNg95S+UzeQc0PzMsNT
        79uq/nROacdrjGCT3sTHDN/hMq7MkztReJVni+49Vv4M0GkPGw/zJSZrM233bkf6
        c0Plfg6lZrEpfDKEY1WJxA3Bk1QwGROs0303p+tdOmw1XNtB1xLaqUkL39iAigmT
        Yo61Zs8liM2EuLE/pDkP2QKe6xJMlXzzawWpXhaDzLhn4ugTncxbgtNMs+1b/97l
        c6wjOy0AvzVVdAlJ2ElYGn+SNuZRkg7zJn0cTRe8yexDJtC/QV9AqURE9JnnV4ee
        UB9XVKg+/XRjL7FQZQnmWEIuQxpMtPAlR1n6BB6T1CZGSlCBst6+eLf8ZxXhyVeE
        Hg9j1uliutZfVS7qXMYoCAQlObgOK6nyTJccBz8NUvXt7y+CDwIDAQABo0IwQDAd
        BgNVHQ4EFgQUU3m/WqorSs9UgOHYm8Cd8rIDZsswDgYDVR0PAQH/BAQDAgEGMA8G
        A1UdEwEB/wQFMAMBAf8wDQYJKoZIhvcNAQEMBQADggIBAFzUfA3P9wF9QZllDHPF
        Up/L+M+ZBn8b2kMVn54CVVeWFPFSPCeHlCjtHzoBN6J2/FNQwISbxmtOuowhT6KO
        VWKR82kV2LyI48SqC/3vqOlLVSoGIG1VeCkZ7l8wXEskEVX/JJpuXior7gtNn3/3
        ATiUFJVDBwn7YKnuHKsSjKCaXqeYalltiz8I+8jRRa8YFWSQEg9zKC7F4iRO/Fjs
        8PRF/iKz6y+O0tlFYQXBl2+odnKPi4w2r78NBc5xjeambx9spnFixdjQg3IM8WcR
        iQycE0xyNN+81XHfqnHd4blsjDwSXWXavVcStkNr/+XeTWYRUc+ZruwXtuhxkYze
        Sf7dNXGiFSeUHM9h4ya7b6NnJSFd5t0dCy5oGzuCr+yDZ4XUmFF0sbmZgIn/f3gZ
        XHlKYC6SQK5MNyosycdiyA5d9zZbyuAlJQG03RoHnHcAP9Dc1ew91Pq7P8yF1m9/
        qS3fuQL39ZeatTXaw2ewh0qpKJ4jjv9cJ2vhsE/zB+4ALtRZh8tSQZXq9EfX7mRB
        VXyNWQKV3WKdwrnuWih0hKWbt5DHDAff9Yk2dDLWKMGwsAvgnEzDHNb842m1R0aB
        L6KCq9NjRHDEjf8tM7qtj3u1cIiuPhnPQCjY/MiQu12ZIvVS5ljFH4gxQ+6IHdfG
        jjxDah2nGN59PRbxYvnKkKj9
        -----END CERTIFICATE-----
        -----BEGIN CERTIFICATE-----
        MIICjzCCAhWgAwIBAgIQXIuZxVqUxdJxVt7NiYDMJjAKBggqhkjOPQQDAzCBiDEL
        MAkGA1UEBhMCVVMxEzARBgNVBAgTCk5ldyBKZXJzZXkxFDASBgNVBAcTC0plcnNl
        eSBDaXR5MR4wHAYDVQQKExVUaGUgVVNFUlRSVVNUIE5ldHdvcmsxLjAsBgNVBAMT
        JVVTRVJUcnVzdCBFQ0MgQ2VydGlmaWNhdGlvbiBBdXRob3JpdHkwHhcNMTAwMjAx
        MDAwMDAwWhcNMzgwMTE4MjM1OTU5WjCBiDELMAkGA1UEBhMCVVMxEzARBgNVBAgT
        Ck5ldyBKZXJzZXkxFDASBgNVBAcTC0plcnNleSBDaXR5MR4wHAYDVQQKExVUaGUg
        VVNFUlRSVVNUIE5ldHdvcmsxLjAsBgNVBAMTJVVTRVJUcnVzdCBFQ0MgQ2VydGlm
        aWNhdGlvbiBBdXRob3JpdHkwdjAQBgcqhkjOPQIBBgUrgQQAIgNiAAQarFRaqflo
        I+d61SRvU8Za2EurxtW20eZzca7dnNYMYf3boIkDuAUU7FfO7l0/4iGzzvfUinng
        o4N+LZfQYcTxmdwlkWOrfzCjtHDix6EznPO/LlxTsV+zfTJ/ijTjeXmjQjBAMB0G
        A1UdDgQWBBQ64QmG1M8ZwpZ2dEl23OA1xmNjmjAOBgNVHQ8BAf8EBAMCAQYwDwYD
        VR0TAQH/BAUwAwEB/zAKBggqhkjOPQQDAwNoADBlAjA2Z6EWCNzklwBBHU6+4WMB
        zzuqQhFkoJ2UOQIReVx7Hfpkue4WQrO/isIJxOzksU0CMQDpKmFHjFJKS04YcPbW
        RNZu9YO6bVi9JNlWSOrvxKJGgYhqOkbRqZtNyWHa0V1Xahg=
        -----END CERTIFICATE-----
        -----BEGIN CERTIFICATE-----
        MIIFkDCCA3igAwIBAgIQBZsbV56OITLiOQe9p3d1XDANBgkqhkiG9w0BAQwFADBi
        MQswCQYDVQQGEwJVUzEVMBMGA1UEChMMRGlnaUNlcnQgSW5jMRkwFwYDVQQLExB3
        d3cuZGlnaWNlcnQuY29tMSEwHwYDVQQDExhEaWdpQ2VydCBUcnVzdGVkIFJvb3Qg
        RzQwHhcNMTMwODAxMTIwMDAwWhcNMzgwMTE1MTIwMDAwWjBiMQswCQYDVQQGEwJV
        UzEVMBMGA1UEChMMRGlnaUNlcnQgSW5jMRkwFwYDVQQLExB3d3cuZGlnaWNlcnQu
        Y29tMSEwHwYDVQQDExhEaWdpQ2VydCBUcnVzdGVkIFJvb3QgRzQwggIiMA0GCSqG
        SIb3DQEBAQUAA4ICDwAwggIKAoICAQC/5pBzaN675F1KPDAiMGkz7MKnJS7JIT3y
        ithZwuEppz1Yq3aaza57G4QNxDAf8xukOBbrVsaXbR2rsnnyyhHS5F/WBTxSD1If
        xp4VpX6+n6lXFllVcq9ok3DCsrp1mWpzMpTREEQQLt+C8weE5nQ7bXHiLQwb7iDV
        ySAdYyktzuxeTsiT+CFhmzTrBcZe7FsavOvJz82sNEBfsXpm7nfISKhmV1efVFiO
        DCu3T6cw2Vbuyntd463JT17lNecxy9qTXtyOj4DatpGYQJB5w3jHtrHEtWoYOAMQ
        jdjUN6QuBX2I9YI+EJFwq1WCQTLX2wRzKm6RAXwhTNS8rhsDdV14Ztk6MUSaM0C/
        CNdaSaTC5qmgZ92kJ7yhTzm1EVgX9yRcRo9k98FpiHaYdj1ZXUJ2h4mXaXpI8OCi
        EhtmmnTK3kse5w5jrubU75KSOp493ADkRSWJtppEGSt+wJS00mFt6zPZxd9LBADM
        fRyVw4/3IbKyEbe7f/LVjHAsQWCqsWMYRJUadmJ+9oCw++hkpjPRiQfhvbfmQ6QY
        uKZ3AeEPlAwhHbJUKSWJbOUOUlFHdL4mrLZBdd56rF+NP8m800ERElvlEFDrMcXK
        chYiCd98THU/Y+whX8QgUWtvsauGi0/C1kVfnSD8oR7FwI+isX4KJpn15GkvmB0t
        9dmpsh3lGwIDAQABo0IwQDAPBgNVHRMBAf8EBTADAQH/MA4GA1UdDwEB/wQEAwIB
        hjAdBgNVHQ4EFgQU7NfjgtJxXWRM3y5nP+e6mK4cD08wDQYJKoZIhvcNAQEMBQAD
        ggIBALth2X2pbL4XxJEbw6GiAI3jZGgPVs93rnD5/ZpKmbnJeFwMDF/k5hQpVgs2
        SV1EY+CtnJYYZhsjDT156W1r1lT40jzBQ0CuHVD1UvyQO7uYmWlrx8GnqGikJ9yd
        +SeuMIW59mdNOj6PWTkiU0TryF0Dyu1Qen1iIQqAyHNm0aAFYF/opbSnr6j3bTWc
        fFqK1qI4mfN4i/RN0iAL3gTujJtHgXINwBQy7zBZLq7gcfJW5GqXb5JQbZaNaHqa
        sjYUegbyJLkJEVDXCLG4iXqEI2FCKeWjzaIgQdfRnGTZ6iahixTXTBmyUEFxPT9N
        cCOGDErcgdLMMpSEDQgJlxxPwO5rIHQw0uA5NBCFIRUBCOhVMt5xSdkoF1BN5r5N
        0XWs0Mr7QbhDparTwwVETyw2m+L64kW4I1NsBm9nVX9GtUw/bihaeSbSpKhil9Ie
        4u1Ki7wb/UdKDd9nZn6yW0HQO+T0O/QEY+nvwlQAUaCKKsnOeMzV6ocEGLPOr0mI
        r/OSmbaz5mEP0oUA51Aa5BuVnRmhuZyxm7EAHu/QD09CbMkKvO5D+jpxpchNJqU1
        /YldvIViHTLSoCtU7ZpXwdv6EM8Zt4tKG48BtieVU+i2iW1bvGjUI+iLUaJW+fCm
        gKDWHrO8Dw9TdSmq6hN35N6MgSGtBxBHEa2HPQfRdbzP82Z+
        -----END CERTIFICATE-----
        -----BEGIN CERTIFICATE-----
        MIIDjjCCAnagAwIBAgIQAzrx5qcRqaC7KGSxHQn65TANBgkqhkiG9w0BAQsFADBh
        MQswCQYDVQQGEwJVUzEVMBMGA1UEChMMRGlnaUNlcnQgSW5jMRkwFwYDVQQLExB3
        d3cuZGlnaWNlcnQuY29tMSAwHgYDVQQDExdEaWdpQ2VydCBHbG9iYWwgUm9vdCBH
        MjAeFw0xMzA4MDExMjAwMDBaFw0zODAxMTUxMjAwMDBaMGExCzAJBgNVBAYTAlVT
        MRUwEwYDVQQKEwxEaWdpQ2VydCBJbmMxGTAXBgNVBAsTEHd3dy5kaWdpY2VydC5j
        b20xIDAeBgNVBAMTF0RpZ2lDZXJ0IEdsb2JhbCBSb290IEcyMIIBIjANBgkqhkiG
        9w0BAQEFAAOCAQ8AMIIBCgKCAQEAuzfNNNx7a8myaJCtSnX/RrohCgiN9RlUyfuI
        2/Ou8jqJkTx65qsGGmvPrC3oXgkkRLpimn7Wo6h+4FR1IAWsULecYxpsMNzaHxmx
        1x7e/dfgy5SDN67sH0NO3Xss0r0upS/kqbitOtSZpLYl6ZtrAGCSYP9PIUkY92eQ
        q2EGnI/yuum06ZIya7XzV+hdG82MHauVBJVJ8zUtluNJbd134/tJS7SsVQepj5Wz
        tCO7TG1F8PapspUwtP1MVYwnSlcUfIKdzXOS0xZKBgyMUNGPHgm+F6HmIcr9g+UQ
        vIOlCsRnKPZzFBQ9RnbDhxSJITRNrw9FDKZJobq7nMWxM4MphQIDAQABo0IwQDAP
        BgNVHRMBAf8EBTADAQH/MA4GA1UdDwEB/wQEAwIBhjAdBgNVHQ4EFgQUTiJUIBiV
        5uNu5g/6+rkS7QYXjzkwDQYJKoZIhvcNAQELBQADggEBAGBnKJRvDkhj6zHd6mcY
        1Yl9PMWLSn/pvtsrF9+wX3N3KjITOYFnQoQj8kVnNeyIv/iPsGEMNKSuIEyExtv4
        NeF22d+mQrvHRAiGfzZ0JFrabA0UWTW98kndth/Jsw1HKj2ZL7tcu7XUIOGZX1NG
        Fdtom/DzMNU+MeKNhJ7jitralj41E6Vf8PlwUHBHQRFXGU7Aj64GxJUTFy8bJZ91
        8rGOmaFvE7FBcf6IKshPECBV1/MUReXgRPTqh5Uykw7+U0b6LJ3/iyK5S9kJRaTe
        pLiaWN0bfVKfjllDiIGknibVb63dDcY3fe0Dkhvld1927jyNxF1WW6LZZm6zNTfl
        MrY=
        -----END CERTIFICATE-----
        -----BEGIN CERTIFICATE-----
        MIICPzCCAcWgAwIBAgIQBVVWvPJepDU1w6QP1atFcjAKBggqhkjOPQQDAzBhMQsw
        CQYDVQQGEwJVUzEVMBMGA1UEChMMRGlnaUNlcnQgSW5jMRkwFwYDVQQLExB3d3cu
        ZGlnaWNlcnQuY29tMSAwHgYDVQQDExdEaWdpQ2VydCBHbG9iYWwgUm9vdCBHMzAe
        Fw0xMzA4MDExMjAwMDBaFw0zODAxMTUxMjAwMDBaMGExCzAJBgNVBAYTAlVTMRUw
        EwYDVQQKEwxEaWdpQ2VydCBJbmMxGTAXBgNVBAsTEHd3dy5kaWdpY2VydC5jb20x
        IDAeBgNVBAMTF0RpZ2lDZXJ0IEdsb2JhbCBSb290IEczMHYwEAYHKoZIzj0CAQYF
        K4EEACIDYgAE3afZu4q4C/sLfyHS8L6+c/MzXRq8NOrexpu80JX28MzQC7phW1FG
        fp4tn+6OYwwX7Adw9c+ELkCDnOg/QW07rdOkFFk2eJ0DQ+4QE2xy3q6Ip6FrtUPO
        Z9wj/wMco+I+o0IwQDAPBgNVHRMBAf8EBTADAQH/MA4GA1UdDwEB/wQEAwIBhjAd
        BgNVHQ4EFgQUs9tIpPmhxdiuNkHMEWNpYim8S8YwCgYIKoZIzj0EAwMDaAAwZQIx
        AK288mw/EkrRLTnDCgmXc/SINoyIJ7vmiI1Qhadj+Z4y3maTD/HMsQmP3Wyr+mt/
        oAIwOWZbwmSNuJ5Q3KjVSaLtx9zRSX8XAbjIho9OjIgrqJqpisXRAL34VOKa5Vt8
        sycX
        -----END CERTIFICATE-----
        -----BEGIN CERTIFICATE-----
        MIIDljCCAn6gAwIBAgIQC5McOtY5Z+pnI7/Dr5r0SzANBgkqhkiG9w0BAQsFADBl
        MQswCQYDVQQGEwJVUzEVMBMGA1UEChMMRGlnaUNlcnQgSW5jMRkwFwYDVQQLExB3
        d3cuZGlnaWNlcnQuY29tMSQwIgYDVQQDExtEaWdpQ2VydCBBc3N1cmVkIElEIFJv
        b3QgRzIwHhcNMTMwODAxMTIwMDAwWhcNMzgwMTE1MTIwMDAwWjBlMQswCQYDVQQG
        EwJVUzEVMBMGA1UEChMMRGlnaUNlcnQgSW5jMRkwFwYDVQQLExB3d3cuZGlnaWNl
        cnQuY29tMSQwIgYDVQQDExtEaWdpQ2VydCBBc3N1cmVkIElEIFJvb3QgRzIwggEi
        MA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQDZ5ygvUj82ckmIkzTz+GoeMVSA
        n61UQbVH35ao1K+ALbkKz3X9iaV9JPrjIgwrvJUXCzO/GU1BBpAAvQxNEP4Htecc
        biJVMWWXvdMX0h5i89vqbFCMP4QMls+3ywPgym2hFEwbid3tALBSfK+RbLE4E9Hp
        EgjAALAcKxHad3A2m67OeYfcgnDmCXRwVWmvo2ifv922ebPynXApVfSr/5Vh88lA
        bx3RvpO704gqu52/clpWcTs/1PPRCv4o76Pu2ZmvA9OPYLfykqGxvYmJHzDNw6Yu
        YjOuFgJ3RFrngQo8p0Quebg/BLxcoIfhG69Rjs3sLPr4/m3wOnyqi+RnlTGNAgMB
        AAGjQjBAMA8GA1UdEwEB/wQFMAMBAf8wDgYDVR0PAQH/BAQDAgGGMB0GA1UdDgQW
        BBTOw0q5mVXyuNtgv6l+vVa1lzan1jANBgkqhkiG9w0BAQsFAAOCAQEAyqVVjOPI
        QW5pJ6d1Ee88hjZv0p3GeDgdaZaikmkuOGybfQTUiaWxMTeKySHMq2zNixya1r9I
        0jJmwYrA8y8678Dj1JGG0VDjA9tzd29KOVPt3ibHtX2vK0LRdWLjSisCx1BL4Gni
        lmwORGYQRI+tBev4eaymG+g3NJ1TyWGqolKvSnAWhsI6yLETcDbYz+70CjTVW0z9
        B5yiutkBclzzTcHdDrEcDcRjvq30FPuJ7KJBDkzMyFdA0G4Dqs0MjomZmWzwPDCv
        ON9vvKO+KSAnq3T/EyJ43pdSVR6DtVQgA+6uwE9W3jfMw3+qBCe703e4YtsXfJwo
        IhNzbM8m9Yop5w==
        -----END CERTIFICATE-----
        -----BEGIN CERTIFICATE-----
        MIICRjCCAc2gAwIBAgIQC6Fa+h3foLVJRK/NJKBs7DAKBggqhkjOPQQDAzBlMQsw
        CQYDVQQGEwJVUzEVMBMGA1UEChMMRGlnaUNlcnQgSW5jMRkwFwYDVQQLExB3d3cu
        ZGlnaWNlcnQuY29tMSQwIgYDVQQDExtEaWdpQ2VydCBBc3N1cmVkIElEIFJvb3Qg
        RzMwHhcNMTMwODAxMTIwMDAwWhcNMzgwMTE1MTIwMDAwWjBlMQswCQYDVQQGEwJV
        UzEVMBMGA1UEChMMRGlnaUNlcnQgSW5jMRkwFwYDVQQLExB3d3cuZGlnaWNlcnQu
        Y29tMSQwIgYDVQQDExtEaWdpQ2VydCBBc3N1cmVkIElEIFJvb3QgRzMwdjAQBgcq
        hkjOPQIBBgUrgQQAIgNiAAQZ57ysRGXtzbg/WPuNsVepRC0FFfLvC/8QdJ+1YlJf
        Zn4f5dwbRXkLzMZTCp2NXQLZqVneAlr2lSoOjThKiknGvMYDOAdfVdp+CW7if17Q
        RSAPWXYQ1qAk8C3eNvJsKTmjQjBAMA8GA1UdEwEB/wQFMAMBAf8wDgYDVR0PAQH/
        BAQDAgGGMB0GA1UdDgQWBBTL0L2p4ZgFUaFNN6KDec6NHSrkhDAKBggqhkjOPQQD
        AwNnADBkAjAlpIFFAmsSS3V0T8gj43DydXLefInwz5FyYZ5eEJJZVrmDxxDnOOlY
        JjZ91eQ0hjkCMHw2U/Aw5WJjOpnitqM7mzT6HtoQknFekROn3aRukswy1vUhZscv
        6pZjamVFkpUBtA==
        -----END CERTIFICATE-----
        -----BEGIN CERTIFICATE-----
        MIIDXzCCAkegAwIBAgILBAAAAAABIVhTCKIwDQYJKoZIhvcNAQELBQAwTDEgMB4G
        A1UECxMXR2xvYmFsU2lnbiBSb290IENBIC0gUjMxEzARBgNVBAoTCkdsb2JhbFNp
        Z24xEzARBgNVBAMTCkdsb2JhbFNpZ24wHhcNMDkwMzE4MTAwMDAwWhcNMjkwMzE4
        MTAwMDAwWjBMMSAwHgYDVQQLExdHbG9iYWxTaWduIFJvb3QgQ0EgLSBSMzETMBEG
        A1UEChMKR2xvYmFsU2lnbjETMBEGA1UEAxMKR2xvYmFsU2lnbjCCASIwDQYJKoZI
        hvcNAQEBBQADggEPADCCAQoCggEBAMwldpB5BngiFvXAg7aEyiie/QV2EcWtiHL8
        RgJDx7KKnQRfJMsuS+FggkbhUqsMgUdwbN1k0ev1LKMPgj0MK66X17YUhhB5uzsT
        gHeMCOFJ0mpiLx9e+pZo34knlTifBtc+ycsmWQ1z3rDI6SYOgxXG71uL0gRgykmm
        KPZpO/bLyCiR5Z2KYVc3rHQU3HTgOu5yLy6c+9C7v/U9AOEGM+iCK65TpjoWc4zd
        QQ4gOsC0p6Hpsk+QLjJg6VfLuQSSaGjlOCZgdbKfd/+RFO+uIEn8rUAVSNECMWEZ
        XriX7613t2Saer9fwRPvm2L7DWzgVGkWqQPabumDk3F2xmmFghcCAwEAAaNCMEAw
        DgYDVR0PAQH/BAQDAgEGMA8GA1UdEwEB/wQFMAMBAf8wHQYDVR0OBBYEFI/wS3+o
        LkUkrk1Q+mOai97i3Ru8MA0GCSqGSIb3DQEBCwUAA4IBAQBLQNvAUKr+yAzv95ZU
        RUm7lgAJQayzE4aGKAczymvmdLm6AC2upArT9fHxD4q/c2dKg8dEe3jgr25sbwMp
        jjM5RcOO5LlXbKr8EpbsU8Yt5CRsuZRj+9xTaGdWPoO4zzUhw8lo/s7awlOqzJCK
        6fBdRoyV3XpYKBovHd7NADdBj+1EbddTKJd+82cEHhXXipa0095MJ6RMG3NzdvQX
        mcIfeg7jLQitChws/zyrVQ4PkX4268NXSb7hLi18YIvDQVETI53O9zJrlAGomecs
        Mx86OyXShkDOOyyGeMlhLxS67ttVb9+E7gUJTb0o2HLO02JQZR7rkpeDMdmztcpH
        WD9f
        -----END CERTIFICATE-----
        -----BEGIN CERTIFICATE-----
        MIIFgzCCA2ugAwIBAgIORea7A4Mzw4VlSOb/RVEwDQYJKoZIhvcNAQEMBQAwTDEg
        MB4GA1UECxMXR2xvYmFsU2lnbiBSb290IENBIC0gUjYxEzARBgNVBAoTCkdsb2Jh
        bFNpZ24xEzARBgNVBAMTCkdsb2JhbFNpZ24wHhcNMTQxMjEwMDAwMDAwWhcNMzQx
        MjEwMDAwMDAwWjBMMSAwHgYDVQQLExdHbG9iYWxTaWduIFJvb3QgQ0EgLSBSNjET
        MBEGA1UEChMKR2xvYmFsU2lnbjETMBEGA1UEAxMKR2xvYmFsU2lnbjCCAiIwDQYJ
        KoZIhvcNAQEBBQADggIPADCCAgoCggIBAJUH6HPKZvnsFMp7PPcNCPG0RQssgrRI
        xutbPK6DuEGSMxSkb3/pKszGsIhrxbaJ0cay/xTOURQh7ErdG1rG1ofuTToVBu1k
        ZguSgMpE3nOUTvOniX9PeGMIyBJQbUJmL025eShNUhqKGoC3GYEOfsSKvGRMIRxD
        aNc9PIrFsmbVkJq3MQbFvuJtMgamHvm566qjuL++gmNQ0PAYid/kD3n16qIfKtJw
        LnvnvJO7bVPiSHyMEAc4/2ayd2F+4OqMPKq0pPbzlUoSB239jLKJz9CgYXfIWHSw
        1CM69106yqLbnQneXUQtkPGBzVeS+n68UARjNN9rkxi+azayOeSsJDa38O+2HBNX
        k7besvjihbdzorg1qkXy4J02oW9UivFyVm4uiMVRQkQVlO6jxTiWm05OWgtH8wY2
        SXcwvHE35absIQh1/OZhFj931dmRl4QKbNQCTXTAFO39OfuD8l4UoQSwC+n+7o/h
        bguyCLNhZglqsQY6ZZZZwPA1/cnaKI0aEYdwgQqomnUdnjqGBQCe24DWJfncBZ4n
        WUx2OVvq+aWh2IMP0f/fMBH5hc8zSPXKbWQULHpYT9NLCEnFlWQaYw55PfWzjMpY
        rZxCRXluDocZXFSxZba/jJvcE+kNb7gu3GduyYsRtYQUigAZcIN5kZeR1Bonvzce
        MgfYFGM8KEyvAgMBAAGjYzBhMA4GA1UdDwEB/wQEAwIBBjAPBgNVHRMBAf8EBTAD
        AQH/MB0GA1UdDgQWBBSubAWjkxPioufi1xzWx/B/yGdToDAfBgNVHSMEGDAWgBSu
        bAWjkxPioufi1xzWx/B/yGdToDANBgkqhkiG9w0BAQwFAAOCAgEAgyXt6NH9lVLN
        nsAEoJFp5lzQhN7craJP6Ed41mWYqVuoPId8AorRbrcWc+ZfwFSY1XS+wc3iEZGt
        Ixg93eFyRJa0lV7Ae46ZeBZDE1ZXs6KzO7V33EByrKPrmzU+sQghoefEQzd5Mr61
        55wsTLxDKZmOMNOsIeDjHfrYBzN2VAAiKrlNIC5waNrlU/yDXNOd8v9EDERm8tLj
        vUYAGm0CuiVdjaExUd1URhxN25mW7xocBFymFe944Hn+Xds+qkxV/ZoVqW/hpvvf
        cDDpw+5CRu3CkwWJ+n1jez/QcYF8AOiYrg54NMMl+68KnyBr3TsTjxKM4kEaSHpz
        oHdpx7Zcf4LIHv5YGygrqGytXm3ABdJ7t+uA/iU3/gKbaKxCXcPu9czc8FB10jZp
        nOZ7BN9uBmm23goJSFmH63sUYHpkqmlD75HHTOwY3WzvUy2MmeFe8nI+z1TIvWfs
        pA9MRf/TuTAjB0yPEL+GltmZWrSZVxykzLsViVO6LAUP5MSeGbEYNNVMnbrt9x+v
        JJUEeKgDu+6B5dpffItKoZB0JaezPkvILFa9x8jvOOJckvB595yEunQtYQEgfn7R
        8k8HWV+LLUNS60YMlOH1Zkd5d9VUWx+tJDfLRVpOoERIyNiwmcUVhAn21klJwGW4
        5hpxbqCo8YLoRT5s1gLXCmeDBVrJpBA=
        -----END CERTIFICATE-----
        -----BEGIN CERTIFICATE-----
        MIIFWjCCA0KgAwIBAgISEdK7udcjGJ5AXwqdLdDfJWfRMA0GCSqGSIb3DQEBDAUA
        MEYxCzAJBgNVBAYTAkJFMRkwFwYDVQQKExBHbG9iYWxTaWduIG52LXNhMRwwGgYD
        VQQDExNHbG9iYWxTaWduIFJvb3QgUjQ2MB4XDTE5MDMyMDAwMDAwMFoXDTQ2MDMy
        MDAwMDAwMFowRjELMAkGA1UEBhMCQkUxGTAXBgNVBAoTEEdsb2JhbFNpZ24gbnYt
        c2ExHDAaBgNVBAMTE0dsb2JhbFNpZ24gUm9vdCBSNDYwggIiMA0GCSqGSIb3DQEB
        AQUAA4ICDwAwggIKAoICAQCsrHQy6LNl5brtQyYdpokNRbopiLKkHWPd08EsCVeJ
        OaFV6Wc0dwxu5FUdUiXSE2te4R2pt32JMl8Nnp8semNgQB+msLZ4j5lUlghYruQG
        vGIFAha/r6gjA7aUD7xubMLL1aa7DOn2wQL7Id5m3RerdELv8HQvJfTqa1VbkNud
        316HCkD7rRlr+/fKYIje2sGP1q7Vf9Q8g+7XFkyDRTNrJ9CG0Bwta/OrffGFqfUo
        0q3v84RLHIf8E6M6cqJaESvWJ3En7YEtbWaBkoe0G1h6zD8K+kZPTXhc+CtI4wSE
        y132tGqzZfxCnlEmIyDLPRT5ge1lFgBPGmSXZgjPjHvjK8Cd+RTyG/FWaha/LIWF
        zXg4mutCagI0GIMXTpRW+LaCtfOW3T3zvn8gdz57GSNrLNRyc0NXfeD412lPFzYE
        +cCQYDdF3uYM2HSNrpyibXRdQr4G9dlkbgIQrImwTDsHTUB+JMWKmIJ5jqSngiCN
        I/onccnfxkF0oE32kRbcRoxfKWMxWXEM2G/CtjJ9++ZdU6Z+Ffy7dXxd7Pj2Fxzs
        x2sZy/N78CsHpdlseVR2bJ0cpm4O6XkMqCNqo98bMDGfsVR7/mrLZqrcZdCinkqa
        ByFrgY/bxFn63iLABJzjqls2k+g9vXqhnQt2sQvHnf3PmKgGwvgqo6GDoLclcqUC
        4wIDAQABo0IwQDAOBgNVHQ8BAf8EBAMCAYYwDwYDVR0TAQH/BAUwAwEB/zAdBgNV
        HQ4EFgQUA1yrc4GHqMywptWU4jaWSf8FmSwwDQYJKoZIhvcNAQEMBQADggIBAHx4
        7PYCLLtbfpIrXTncvtgdokIzTfnvpCo7RGkerNlFo048p9gkUbJUHJNOxO97k4Vg
        JuoJSOD1u8fpaNK7ajFxzHmuEajwmf3lH7wvqMxX63bEIaZHU1VNaL8FpO7XJqti
        2kM3S+LGteWygxk6x9PbTZ4IevPuzz5i+6zoYMzRx6Fcg0XERczzF2sUyQQCPtIk
        pnnpHs6i58FZFZ8d4kuaPp92CC1r2LpXFNqD6v6MVenQTqnMdzGxRBF6XLE+0xRF
        FRhiJBPSy03OXIPBNvIQtQ6IbbjhVp+J3pZmOUdkLG5NrmJ7v2B0GbhWrJKsFjLt
        rWhV/pi60zTe9Mlhww6G9kuEYO4Ne7UyWHmRVSyBQ7N0H3qqJZ4d16GLuc1CLgSk
        ZoNNiTW2bKg2SnkheCLQQrzRQDGQob4Ez8pn7fXwgNNgyYMqIgXQBztSvwyeqiv5
        u+YfjyW6hY0XHgL+XVAEV8/+LbzvXMAaq7afJMbfc2hIkCwU9D9SGuTSyxTDYWnP
        4vkYxboznxSjBF25cfe1lNj2M8FawTSLfJvdkzrnE6JwYZ+vj+vYxXX4M2bUdGc6
        N3ec592kD3ZDZopD8p/7DEJ4Y9HiD2971KE9dJeFt0g5QdYg/NA6s/rob8SKunE3
        vouXsXgxT7PntgMTzlSdriVZzH81Xwj3QEUxeCp6
        -----END CERTIFICATE-----
        -----BEGIN CERTIFICATE-----
        MIICCzCCAZGgAwIBAgISEdK7ujNu1LzmJGjFDYQdmOhDMAoGCCqGSM49BAMDMEYx
        CzAJBgNVBAYTAkJFMRkwFwYDVQQKExBHbG9iYWxTaWduIG52LXNhMRwwGgYDVQQD
        ExNHbG9iYWxTaWduIFJvb3QgRTQ2MB4XDTE5MDMyMDAwMDAwMFoXDTQ2MDMyMDAw
        MDAwMFowRjELMAkGA1UEBhMCQkUxGTAXBgNVBAoTEEdsb2JhbFNpZ24gbnYtc2Ex
        HDAaBgNVBAMTE0dsb2JhbFNpZ24gUm9vdCBFNDYwdjAQBgcqhkjOPQIBBgUrgQQA
        IgNiAAScDrHPt+ieUnd1NPqlRqetMhkytAepJ8qUuwzSChDH2omwlwxwEwkBjtjq
        R+q+soArzfwoDdusvKSGN+1wCAB16pMLey5SnCNoIwZD7JIvU4Tb+0cUB+hflGdd
        yXqBPCCjQjBAMA4GA1UdDwEB/wQEAwIBhjAPBgNVHRMBAf8EBTADAQH/MB0GA1Ud
        DgQWBBQxCpCPtsad0kRLgLWi5h+xEk8blTAKBggqhkjOPQQDAwNoADBlAjEA31SQ
        7Zvvi5QCkxeCmb6zniz2C5GMn0oUsfZkvLtoURMMA/cVi4RguYv/Uo7njLwcAjA8
        +RHUjE7AwWHCFUyqqx0LMV87HOIAl0Qx5v5zli/altP+CAezNIm8BZ/3Hobui3A=
        -----END CERTIFICATE-----
        -----BEGIN CERTIFICATE-----
        MIIF0jCCA7qgAwIBAgIQIdbQSk8lD8kyN/yqXhKN6TANBgkqhkiG9w0BAQ0FADCB
        gDELMAkGA1UEBhMCUEwxIjAgBgNVBAoTGVVuaXpldG8gVGVjaG5vbG9naWVzIFMu
        QS4xJzAlBgNVBAsTHkNlcnR1bSBDZXJ0aWZpY2F0aW9uIEF1dGhvcml0eTEkMCIG
        A1UEAxMbQ2VydHVtIFRydXN0ZWQgTmV0d29yayBDQSAyMCIYDzIwMTExMDA2MDgz
        OTU2WhgPMjA0NjEwMDYwODM5NTZaMIGAMQswCQYDVQQGEwJQTDEiMCAGA1UEChMZ
        VW5pemV0byBUZWNobm9sb2dpZXMgUy5BLjEnMCUGA1UECxMeQ2VydHVtIENlcnRp
        ZmljYXRpb24gQXV0aG9yaXR5MSQwIgYDVQQDExtDZXJ0dW0gVHJ1c3RlZCBOZXR3
        b3JrIENBIDIwggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQC9+Xj45tWA
        DGSdhhuWZGc/IjoedQF97/tcZ4zJzFxrqZHmuULlIEub2pt7uZld2ZuAS9eEQCsn
        0+i6MLs+CRqnSZXvK0AkwpfHp+6bJe+oCgCXhVqqndwpyeI1B+twTUrWwbNWuKFB
        OJvR+zF/j+Bf4bE/D44WSWDXBo0Y+aomEKsq09DRZ40bRr5HMNUuctHFY9rnY3lE
        fktjJImGLjQ/KUxSiyqnwOKRKIm5wFv5HdnnJ63/mgKXwcZQkpsCLL2puTRZCr+E
        Sv/f/rOf69me4Jgj7KZrdxYq28ytOxykh9xGc14ZYmhFV+SQgkK7QtbwYeDBoz1m
        o130GO6IyY0XRSmZMnUCMe4pJshrAua1YkV/NxVaI2iJ1D7eTiew8EAMvE0Xy02i
        sx7QBlrd9pPPV3WZ9fqGGmd4s7+W/jTcvedSVuWz5XV710GRBdxdaeOVDUO5/IOW
        OZV7bIBaTxNyxtd9KXpEulKkKtVBRgkg/iKgtlswjbyJDNXXcPiHUv3a76xRLgez
        Tv7QCdpw75j6VuZt27VXS9zlLCUVyJ4ueE742pyehizKV/Ma5ciSixqClnrDvFAS
        adgOWkaLOusm+iPJtrCBvkIApPjW/jAux9JG9uWOdf3yzLnQh1vMBhBgu4M1t15n
        3kfsmUjxpKEV/q2MYo45VU85FrmxY53/twIDAQABo0IwQDAPBgNVHRMBAf8EBTAD
        AQH/MB0GA1UdDgQWBBS2oVQ5AsOgP46KvPrU+Bym0ToO/TAOBgNVHQ8BAf8EBAMC
        AQYwDQYJKoZIhvcNAQENBQADggIBAHGlDs7k6b8/ONWJWsQCYftMxRQXLYtPU2sQ
        F/xlhMcQSZDe28cmk4gmb3DWAl45oPePq5a1pRNcgRRtDoGCERuKTsZPpd1iHkTf
        CVn0W3cLN+mLIMb4Ck4uWBzrM9DPhmDJ2vuAL55MYIR4PSFk1vtBHxgP58l1cb29
        XN40hz5BsA72udY/CROWFC/emh1auVbONTqwX3BNXuMp8SMoclm2q8KMZiYcdywm
        djWLKKdpoPk79SPdhRB0yZADVpHnr7pH1BKXESLjokmUbOe3lEu6LaTaM4tMpkT/
        WjzGHWTYtTHkpjx6qFcL2+1hGsvxznN3Y6SHb0xRONbkX8eftoEq5IVIeVheO/jb
        AoJnwTnbw3RLPTYe+SmTiGhbqEQZIfCn6IENLOiTNrQ3ssqwGyZ6miUfmpqAnksq
        P/ujmv5zMnHCnsZy4YpoJ/HkD7TETKVhk/iXEAcqMCWpuchxuO9ozC1+9eB+D4Ko
        b7a6bINDd82Kkhehnlt4Fj1F4jNy3eFmypnTycUm/Q1oBEauttmbjL4ZvrHG8hnj
        XALKLNhvSgfZyTXaQHXyxKcZb55CEJh15pWLYLztxRLXis7VmFxWlgPF7ncGNf/P
        5O4/E2Hu29othfDNrp2yGAlFw5Khchf8R7agCyzxxN5DaAhqXzvwdmP7zAYspsbi
        DrW5viSP
        -----END CERTIFICATE-----
        -----BEGIN CERTIFICATE-----
        MIIFwDCCA6igAwIBAgIQHr9ZULjJgDdMBvfrVU+17TANBgkqhkiG9w0BAQ0FADB6
        MQswCQYDVQQGEwJQTDEhMB8GA1UEChMYQXNzZWNvIERhdGEgU3lzdGVtcyBTLkEu
        MScwJQYDVQQLEx5DZXJ0dW0gQ2VydGlmaWNhdGlvbiBBdXRob3JpdHkxHzAdBgNV
        BAMTFkNlcnR1bSBUcnVzdGVkIFJvb3QgQ0EwHhcNMTgwMzE2MTIxMDEzWhcNNDMw
        MzE2MTIxMDEzWjB6MQswCQYDVQQGEwJQTDEhMB8GA1UEChMYQXNzZWNvIERhdGEg
        U3lzdGVtcyBTLkEuMScwJQYDVQQLEx5DZXJ0dW0gQ2VydGlmaWNhdGlvbiBBdXRo
        b3JpdHkxHzAdBgNVBAMTFkNlcnR1bSBUcnVzdGVkIFJvb3QgQ0EwggIiMA0GCSqG
        SIb3DQEBAQUAA4ICDwAwggIKAoICAQDRLY67tzbqbTeRn06TpwXkKQMlzhyC93yZ
        n0EGze2jusDbCSzBfN8pfktlL5On1AFrAygYo9idBcEq2EXxkd7fO9CAAozPOA/q
        p1x4EaTByIVcJdPTsuclzxFUl6s1wB52HO8AU5853BSlLCIls3Jy/I2z5T4IHhQq
        NwuIPMqw9MjCoa68wb4pZ1Xi/K1ZXP69VyywkI3C7Te2fJmItdUDmj0VDT06qKhF
        8JVOJVkdzZhpu9PMMsmN74H+rX2Ju7pgE8pllWeg8xn2A1bUatMn4qGtg/BKEiJ3
        HAVz4hlxQsDsdUaakFjgao4rpUYwBI4Zshfjvqm6f1bxJAPXsiEodg42MEx51UGa
        mqi4NboMOvJEGyCI98Ul1z3G4z5D3Yf+xOr1Uz5MZf87Sst4WmsXXw3Hw09Omiqi
        7VdNIuJGmj8PkTQkfVXjjJU30xrwCSss0smNtA0Aq2cpKNgB9RkEth2+dv5yXMSF
        ytKAQd8FqKPVhJBPC/PgP5sZ0jeJP/J7UhyM9uH3PAeXjA6iWYEMspA90+NZRu0P
        qafegGtaqge2Gcu8V/OXIXoMsSt0Puvap2ctTMSYnjYJdmZm/Bo/6khUHL4wvYBQ
        v3y1zgD2DGHZ5yQD4OMBgQ692IU0iL2yNqh7XAjlRICMb/gv1SHKHRzQ+8S1h9E6
        Tsd2tTVItQIDAQABo0IwQDAPBgNVHRMBAf8EBTADAQH/MB0GA1UdDgQWBBSM+xx1
        vALTn04uSNn5YFSqxLNP+jAOBgNVHQ8BAf8EBAMCAQYwDQYJKoZIhvcNAQENBQAD
        ggIBAEii1QALLtA/vBzVtVRJHlpr9OTy4EA34MwUe7nJ+jW1dReTagVphZzNTxl4
        WxmB82M+w85bj/UvXgF2Ez8sALnNllI5SW0ETsXpD4YN4fqzX4IS8TrOZgYkNCvo
        zMrnadyHncI013nR03e4qllY/p0m+jiGPp2Kh2RX5Rc64vmNueMzeMGQ2Ljdt4NR
        5MTMI9UGfOZR0800McD2RrsLrfw9EAUqO0qRJe6M1ISHgCq8CYyqOhNf6DR5UMEQ
        GfnTKB7U0VEwKbOukGfWHwpjscWpxkIxYxeU72nLL/qMFH3EQxiJ2fAyQOaA4kZf
        5ePBAFmo+eggvIksDkc0C+pXwlM2/KfUrzHN/gLldfq5Jwn58/U7yn2fqSLLiMmq
        0Uc9NneoWWRrJ8/vJ8HjJLWG965+Mk2weWjROeiQWMODvA8s1pfrzgzhIMfatz7D
        P78v3DSk+yshzWePS/Tj6tQ/50+6uaWTRRxmHyH6ZF5v4HaUMst19W7l9o/HuKTM
        qJZ9ZPskWkoDbGs4xugDQ5r3V7mzKWmTOPQD8rv7gmsHINFSH5pkAnuYZttcTVoP
        0ISVoDwUQwbKytu4QTbaakRnh6+v40URFWkIsr4WOZckbxJF0WddCajJFdr60qZf
        E2Efv4WstK2tBZQIgx51F9NxO5NQI1mg7TyRVJ12AMXDuDjb
        -----END CERTIFICATE-----
        -----BEGIN CERTIFICATE-----
        MIIF3TCCA8WgAwIBAgIIeyyb0xaAMpkwDQYJKoZIhvcNAQELBQAwfDELMAkGA1UE
        BhMCVVMxDjAMBgNVBAgMBVRleGFzMRAwDgYDVQQHDAdIb3VzdG9uMRgwFgYDVQQK
        DA9TU0wgQ29ycG9yYXRpb24xMTAvBgNVBAMMKFNTTC5jb20gUm9vdCBDZXJ0aWZp
        Y2F0aW9uIEF1dGhvcml0eSBSU0EwHhcNMTYwMjEyMTczOTM5WhcNNDEwMjEyMTcz
        OTM5WjB8MQswCQYDVQQGEwJVUzEOMAwGA1UECAwFVGV4YXMxEDAOBgNVBAcMB0hv
        dXN0b24xGDAWBgNVBAoMD1NTTCBDb3Jwb3JhdGlvbjExMC8GA1UEAwwoU1NMLmNv
        bSBSb290IENlcnRpZmljYXRpb24gQXV0aG9yaXR5IFJTQTCCAiIwDQYJKoZIhvcN
        AQEBBQADggIPADCCAgoCggIBAPkP3aMrfcvQKv7sZ4Wm5y4bunfh4/WvpOz6Sl2R
        xFdHaxh3a3by/ZPkPQ/CFp4LZsNWlJ4Xg4XOVu/yFv0AYvUiCVToZRdOQbngT0aX
        qhvIuG5iXmmxX9sqAn78bMrzQdjt0Oj8P2FI7bADFB0QDksZ4LtO7IZl/zbzXmcC
        C52GVWH9ejjt/uIZALdvoVBidXQ8oPrIJZK0bnoix/geoeOy3ZExqysdBP+lSgQ3
        6YWkMyv94tZVNHwZpEpox7Ko07fKoZOI68GXvIz5HdkihCR0xwQ9aqkpk8zruFvh
        /l8lqjRYyMEjVJ0bmBHDOJx+PYZspQ9AhnwC9FwCTyjLrnGfDzrIM/4RJTXq/LrF
        YD3ZfBjVsqnTdXgDciLKOsMf7yzlLqn6niy2UUb9rwPW6mBo6oUWNmuF6R7As93E
        JNyAKoFBbZQ+yODJgUEAnl6/f8UImKIYLEJAs/lvOCdLToD0PYFH4Ih86hzOtXVc
        US4cK38acijnALXRdMbX5J+tB5O2UzU1/Dfkw/ZdFr4hc96SCvigY2q8lpJqPvi8
        ZVWb3vUNiSYE/CUapiVpy8JtynziWV+XrOvvLsi81xtZPCvM8hnIk2snYxnP/Okm
        +Mpxm3+T/jRnhE6Z6/yzeAkzcLpmpnbtG3PrGqUNxCITIJRWCk4sbE6x/c+cCbqi
        M+2HAgMBAAGjYzBhMB0GA1UdDgQWBBTdBAkHovV6fVJTEpKV7jiAJQ2mWTAPBgNV
        HRMBAf8EBTADAQH/MB8GA1UdIwQYMBaAFN0ECQei9Xp9UlMSkpXuOIAlDaZZMA4G
        A1UdDwEB/wQEAwIBhjANBgkqhkiG9w0BAQsFAAOCAgEAIBgRlCn7Jp0cHh5wYfGV
        cpNxJK1ok1iOMq8bs3AD/CUrdIWQPXhq9LmLpZc7tRiRux6n+UBbkflVma8eEdBc
        Hadm47GUBwwyOabqG7B52B2ccETjit3E+ZUfijhDPwGFpUenPUayvOUiaPd7nNgs
        PgohyC0zrL/FgZkxdMF1ccW+sfAjRfSda/wZY52jvATGGAslu1OJD7OAUN5F7kR/
        q5R4ZJjT9ijdh9hwZXT7DrkT66cPYakylszeu+1jTBi7qUD3oFRuIIhxdRjqerQ0
        cuAjJ3dctpDqhiVAq+8zD8ufgr6iIPv2tS0a5sKFsXQP+8hlAqRSAUfdSSLBv9jr
        a6x+3uxjMxW3IwiPxg+NQVrdjsW5j+VFP3jbutIbQLH+cU0/4IGiul607BXgk90I
        H37hVZkLId6Tngr75qNJvTYw/ud3sqB1l7UtgYgXZSD32pAAn8lSzDLKNXz1PQ/Y
        K9f1JmzJBjSWFupwWRoyeXkLtoh/D1JIPb9s2KJELtFOt3JY04kTlf5Eq/jXixtu
        nLwsoFvVagCvXzfh1foQC5ichucmj87w7G6KVwuA406ywKBjYZC6VWg3dGq2ktuf
        oYYitmUnDuy2n0Jg5GfCtdpBC8TTi2EbvPofkSvXRAdeuims2cXp71NIWuuA8ShY
        Ic2wBlX7Jz9TkHCpBB5XJ7k=
        -----END CERTIFICATE-----
        -----BEGIN CERTIFICATE-----
        MIICjTCCAhSgAwIBAgIIdebfy8FoW6gwCgYIKoZIzj0EAwIwfDELMAkGA1UEBhMC
        VVMxDjAMBgNVBAgMBVRleGFzMRAwDgYDVQQHDAdIb3VzdG9uMRgwFgYDVQQKDA9T
        U0wgQ29ycG9yYXRpb24xMTAvBgNVBAMMKFNTTC5jb20gUm9vdCBDZXJ0aWZpY2F0
        aW9uIEF1dGhvcml0eSBFQ0MwHhcNMTYwMjEyMTgxNDAzWhcNNDEwMjEyMTgxNDAz
        WjB8MQswCQYDVQQGEwJVUzEOMAwGA1UECAwFVGV4YXMxEDAOBgNVBAcMB0hvdXN0
        b24xGDAWBgNVBAoMD1NTTCBDb3Jwb3JhdGlvbjExMC8GA1UEAwwoU1NMLmNvbSBS
        b290IENlcnRpZmljYXRpb24gQXV0aG9yaXR5IEVDQzB2MBAGByqGSM49AgEGBSuB
        BAAiA2IABEVuqVDEpiM2nl8ojRfLliJkP9x6jh3MCLOicSS6jkm5BBtHllirLZXI
        7Z4INcgn64mMU1jrYor+8FsPazFSY0E7ic3s7LaNGdM0B9y7xgZ/wkWV7Mt/qCPg
        CemB+vNH06NjMGEwHQYDVR0OBBYEFILRhXMw5zUE044CkvvlpNHEIejNMA8GA1Ud
        EwEB/wQFMAMBAf8wHwYDVR0jBBgwFoAUgtGFczDnNQTTjgKS++Wk0cQh6M0wDgYD
        VR0PAQH/BAQDAgGGMAoGCCqGSM49BAMCA2cAMGQCMG/n61kRpGDPYbCWe+0F+S8T
        kdzt5fxQaxFGRrMcIQBiu77D5+jNB5n5DQtdcj7EqgIwH7y6C+IwJPt8bYBVCpk+
        gA0z5Wajs6O7pdWLjwkspl1+4vAHCGht0nxpbl/f5Wpl
        -----END CERTIFICATE-----
        -----BEGIN CERTIFICATE-----
        MIIFYDCCA0igAwIBAgIURFc0JFuBiZs18s64KztbpybwdSgwDQYJKoZIhvcNAQEL
        BQAwSDELMAkGA1UEBhMCQk0xGTAXBgNVBAoTEFF1b1ZhZGlzIExpbWl0ZWQxHjAc
        BgNVBAMTFVF1b1ZhZGlzIFJvb3QgQ0EgMiBHMzAeFw0xMjAxMTIxODU5MzJaFw00
        MjAxMTIxODU5MzJaMEgxCzAJBgNVBAYTAkJNMRkwFwYDVQQKExBRdW9WYWRpcyBM
        aW1pdGVkMR4wHAYDVQQDExVRdW9WYWRpcyBSb290IENBIDIgRzMwggIiMA0GCSqG
        SIb3DQEBAQUAA4ICDwAwggIKAoICAQChriWyARjcV4g/Ruv5r+LrI3HimtFhZiFf
        qq8nUeVuGxbULX1QsFN3vXg6YOJkApt8hpvWGo6t/x8Vf9WVHhLL5hSEBMHfNrMW
        n4rjyduYNM7YMxcoRvynyfDStNVNCXJJ+fKH46nafaF9a7I6JaltUkSs+L5u+9ym
        c5GQYaYDFCDy54ejiK2toIz/pgslUiXnFgHVy7g1gQyjO/Dh4fxaXc6AcW34Sas+
        O7q414AB+6XrW7PFXmAqMaCvN+ggOp+oMiwMzAkd056OXbxMmO7FGmh77FOm6RQ1
        o9/NgJ8MSPsc9PG/Srj61YxxSscfrf5BmrODXfKEVu+lV0POKa2Mq1W/xPtbAd0j
        IaFYAI7D0GoT7RPjEiuA3GfmlbLNHiJuKvhB1PLKFAeNilUSxmn1uIZoL1NesNKq
        IcGY5jDjZ1XHm26sGahVpkUG0CM62+tlXSoREfA7T8pt9DTEceT/AFr2XK4jYIVz
        8eQQsSWu1ZK7E8EM4DnatDlXtas1qnIhO4M15zHfeiFuuDIIfR0ykRVKYnLP43eh
        vNURG3YBZwjgQQvD6xVu+KQZ2aKrr+InUlYrAoosFCT5v0ICvybIxo/gbjh9Uy3l
        7ZizlWNof/k19N+IxWA1ksB8aRxhlRbQ694Lrz4EEEVlWFA4r0jyWbYW8jwNkALG
        cC4BrTwV1wIDAQABo0IwQDAPBgNVHRMBAf8EBTADAQH/MA4GA1UdDwEB/wQEAwIB
        BjAdBgNVHQ4EFgQU7edvdlq/YOxJW8ald7tyFnGbxD0wDQYJKoZIhvcNAQELBQAD
        ggIBAJHfgD9DCX5xwvfrs4iP4VGyvD11+ShdyLyZm3tdquXK4Qr36LLTn91nMX66
        AarHakE7kNQIXLJgapDwyM4DYvmL7ftuKtwGTTwpD4kWilhMSA/ohGHqPHKmd+RC
        roijQ1h5fq7KpVMNqT1wvSAZYaRsOPxDMuHBR//47PERIjKWnML2W2mWeyAMQ0Ga
        W/ZZGYjeVYg3UQt4XAoeo0L9x52ID8DyeAIkVJOviYeIyUqAHerQbj5hLja7NQ4n
        lv1mNDthcnPxFlxHBlRJAHpYErAK74X9sbgzdWqTHBLmYF5vHX/JHyPLhGGfHoJE
        +V+tYlUkmlKY7VHnoX6XOuYvHxHaU4AshZ6rNRDbIl9qxV6XU/IyAgkwo1jwDQHV
        csaxfGl7w/U2Rcxhbl5MlMVerugOXou/983g7aEOGzPuVBj+D77vfoRrQ+NwmNtd
        dbINWQeFFSM51vHfqSYP1kjHs6Yi9TM3WpVHn3u6GBVv/9YUZINJ0gpnIdsPNWNg
        KCLjsZWDzYWm3S8P52dSbrsvhXz1SnPnxT7AvSESBT/8twNJAlvIJebiVDj1eYeM
        HVOyToV7BjjHLPj4sHKNJeV3UvQDHEimUF+IIDBu8oJDqz2XhOdT+yHBTw8imoa4
        WSr2Rz0ZiC3oheGe7IUIarFsNMkd7EgrO3jtZsSOeWmD3n+M
        -----END CERTIFICATE-----

        """;

    /// <summary>Name of the public TSA root set</summary>
    public const string PublicRoots = "public";

    /// <summary>Record selector for the last sidecar line</summary>
    public const string LastRecord = "last";

    /// <summary>DNSSEC validated</summary>
    public const string VerifiedDnssec = "Verified (DNSSEC)";

    /// <summary>DNS record with matching HTTPS key</summary>
    public const string VerifiedDnsHttps = "Verified (DNS + HTTPS)";

    /// <summary>Record fails validation</summary>
    public const string Invalid = "Invalid";

    /// <summary>key has been revoked</summary>
    public const string Revoked = "Revoked";

    /// <summary>Verification could not be completed</summary>
    public const string UnableToVerify = "Unable to verify";

    /// <summary>No signature</summary>
    public const string Unsigned = "Unsigned";

    /// <summary>Default PBKDF2 iteration count</summary>
    public const int Pbkdf2Iterations = 600000;

    /// <summary>Generates a new private key for the given algorithm</summary>
    public static PrivateKey GenerateKey(string algorithm = DefaultAlgorithm) => Keys.Generate(algorithm);

    /// <summary>Loads a private key, decrypting it with the passphrase if one is given</summary>
    public static PrivateKey LoadPrivateKey(byte[] data, string? passphrase = null) =>
        Keys.Load(data, passphrase == null ? null : Encoding.UTF8.GetBytes(passphrase));

    /// <summary>Loads a private key, decrypting it with the passphrase if one is given</summary>
    public static PrivateKey LoadPrivateKey(byte[] data, byte[]? passphrase) =>
        Keys.Load(data, passphrase);

    /// <summary>Loads a private key from ASCII text, decrypting it with the passphrase if one is given</summary>
    public static PrivateKey LoadPrivateKey(string data, string? passphrase = null) {
        ArgumentNullException.ThrowIfNull(data);
        // Reject any character above 127 before converting, because Encoding.ASCII turns such
        // characters into '?', which would hand Keys.Load altered text and give a misleading
        // failure instead of this explicit one.
        if (data.Any(c => c > 127))
            throw new AltevioFormatException(
                "Cannot load private key (wrong passphrase or unsupported key file): key text is not ASCII");
        // The passphrase stays a string here and is UTF-8 encoded by the string overload, so text
        // keys and byte keys share one decode path in Keys.Load.
        return LoadPrivateKey(Encoding.ASCII.GetBytes(data), passphrase);
    }

    /// <summary>Exports a private key, encrypted when a passphrase is given</summary>
    public static string ExportPrivateKey(PrivateKey key, string? passphrase = null) =>
        ExportPrivateKey(key, passphrase == null ? null : Encoding.UTF8.GetBytes(passphrase));

    /// <summary>Exports a private key, encrypted when a passphrase is given</summary>
    public static string ExportPrivateKey(PrivateKey key, byte[]? passphrase) {
        ArgumentNullException.ThrowIfNull(key);
        // A null passphrase is passed through unchanged. The summary describes that case as
        // exporting without encryption.
        return Keys.Export(key, passphrase);
    }

    /// <summary>Returns the ALTEVIO algorithm name of a key</summary>
    public static string KeyAlgorithm(PrivateKey key) {
        ArgumentNullException.ThrowIfNull(key);
        // Returns the name stored on the key object itself. No lookup through Alg happens for
        // private keys.
        return key.Algorithm;
    }

    /// <summary>Returns the ALTEVIO name of a raw public key</summary>
    public static string KeyAlgorithm(byte[] publicKey) => Alg.ForPublicKey(publicKey).Name;

    /// <summary>Returns the raw public key bytes of a private key</summary>
    public static byte[] PublicKey(PrivateKey key) {
        ArgumentNullException.ThrowIfNull(key);
        // Hands out whatever byte array the key exposes. Callers that change it should copy it
        // first.
        return key.PublicKey;
    }

    /// <summary>Returns the Base64 SHA-512 fingerprint (ph) of a raw public key</summary>
    public static string KeyFingerprint(byte[] publicKey) {
        // The return value is discarded, so this call matters only through what it throws: a key
        // that Alg cannot classify never reaches the hash and never gets a fingerprint.
        Alg.ForPublicKey(publicKey);
        // The fingerprint is the standard Base64 text of the 64-byte SHA-512 digest of the raw key
        // bytes, and it is the same value DnsTxtRecord places after "ph=".
        return Core.B64(SHA512.HashData(publicKey));
    }

    /// <summary>Returns the TXT owner name for a domain and selector</summary>
    public static string DnsName(string domain, string selector) => Core.Owner(domain, selector);

    /// <summary>Returns the TXT value for a raw public key</summary>
    public static string DnsTxtRecord(byte[] publicKey) =>
        "v=ALTEVIO1; a=" + KeyAlgorithm(publicKey) + "; ph=" + KeyFingerprint(publicKey);

    /// <summary>Returns the TXT value with empty ph, revoking the selector</summary>
    public static string RevocationTxtRecord(string algorithm = DefaultAlgorithm) =>
        "v=ALTEVIO1; a=" + Alg.Require(algorithm).Name + "; ph=";

    private static string WellKnown(string domain, string selector, string extension) {
        // The owner name is computed only for the checks Core.Owner applies, so a domain or
        // selector rejected for DNS is also rejected here before it is placed in a URL.
        Core.Owner(domain, selector);
        return $"https://{domain}/.well-known/altevio/{selector}{extension}";
    }

    /// <summary>Returns the HTTPS key URL</summary>
    public static string HttpsKeyUrl(string domain, string selector) => WellKnown(domain, selector, ".txt");

    /// <summary>Returns the HTTPS key file content</summary>
    public static string HttpsKeyFile(byte[] publicKey) => DnsTxtRecord(publicKey) + "\n";

    /// <summary>Returns the full public-key URL</summary>
    public static string PublicKeyUrl(string domain, string selector) => WellKnown(domain, selector, ".pub");

    /// <summary>Returns the Base64 full key plus newline</summary>
    public static string PublicKeyFile(byte[] publicKey) {
        Alg.ForPublicKey(publicKey);
        return Core.B64(publicKey) + "\n";
    }

    /// <summary>
    /// A caller-supplied Unix time in seconds wins. When none is given, the current UTC time is
    /// truncated to whole seconds.
    /// </summary>
    private static long When(long? time) => time ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Shared precondition for every signing entry point. It runs before any hashing, splitting or
    /// embedding, so a bad request fails without partial work.
    /// </summary>
    private static void CheckSigning(PrivateKey key, bool deterministic) {
        ArgumentNullException.ThrowIfNull(key);
        // Deterministic signing is always refused, so passing true to any signing method throws
        // AltevioUnsupportedException and produces no output.
        if (deterministic)
            throw new AltevioUnsupportedException(
                "Deterministic ML-DSA signing is not available in .NET (System.Security.Cryptography.MLDsa signs hedged only)");
    }

    /// <summary>Signs content and appends one record line to an optional existing sidecar</summary>
    public static byte[] SignDetached(
        byte[] content,
        string domain,
        string selector,
        PrivateKey key,
        string? source = null,
        long? time = null,
        bool deterministic = false,
        byte[]? existingSidecar = null
    ) {
        // Only content is null-checked here. Domain, selector and source are validated downstream
        // by Core.Sign.
        ArgumentNullException.ThrowIfNull(content);
        CheckSigning(key, deterministic);
        // An existing sidecar is split before signing, so a sidecar that fails to split aborts the
        // call before any signature is computed. With no sidecar the new record becomes the only
        // line.
        var lines = existingSidecar == null ? new List<byte[]>() : Core.SplitSidecar(existingSidecar);
        // Only the SHA-512 digest of the content is signed, together with the domain, selector,
        // time and source, under the "detached" context. A record made here therefore does not
        // verify under an embedded binding's context.
        var line = Core.Sign(
            SHA512.HashData(content), key, domain, selector, When(time), source, "detached", deterministic
        );
        // The new record is always placed after the existing lines, so earlier records keep their
        // 1-based positions for SelectRecord and "last" then picks the new one.
        var combined = B.Cat(Core.JoinLines(lines), line);
        // The split result is discarded. The call re-checks the combined bytes as a whole sidecar,
        // so a record that doesn't fit with the existing lines throws instead of being returned.
        Core.SplitSidecar(combined);
        return combined;
    }

    /// <summary>Embeds a signature into a supported container and returns the signed container</summary>
    public static byte[] SignEmbedded(
        byte[] data,
        string domain,
        string selector,
        PrivateKey key,
        string? source = null,
        long? time = null,
        bool deterministic = false,
        string? filename = null
    ) {
        ArgumentNullException.ThrowIfNull(data);
        CheckSigning(key, deterministic);
        // The time is resolved before embedding, so the recorded time is fixed at the moment of
        // the call whether or not the caller supplied one.
        return Embed.SignEmbedded(data, key, domain, selector, When(time), source, filename, deterministic);
    }

    /// <summary>Embeds when possible, otherwise returns the content and a detached sidecar</summary>
    public static SignResult SignFile(
        byte[] data,
        string domain,
        string selector,
        PrivateKey key,
        bool embed = true,
        string? source = null,
        long? time = null,
        bool deterministic = false,
        string? filename = null
    ) {
        ArgumentNullException.ThrowIfNull(data);
        CheckSigning(key, deterministic);
        // The time is resolved once, so the embedded attempt and the detached fallback both use
        // the same timestamp.
        var at = When(time);
        // Only the unsupported container and unsupported profile exceptions cause a fallback to
        // detached signing. Any other failure from embedding, such as a bad key or selector,
        // propagates to the caller.
        if (embed)
            try {
                var containerBytes = Embed.SignEmbedded(data, key, domain, selector, at, source, filename, deterministic);
                // The format name comes from detecting the original unsigned data, not the signed
                // container that is returned.
                return new SignResult("embedded", DetectFormat(data, filename), containerBytes, null);
            } catch (AltevioUnsupportedContainerException) {
            } catch (AltevioUnsupportedProfileException) {
            }
        // The detached fallback always starts a new sidecar because no existing sidecar is passed.
        // A failure here is not caught.
        var sidecar = SignDetached(data, domain, selector, key, source, at, deterministic);
        // The content is cloned, so the returned result never shares the caller's array.
        return new SignResult("detached", null, (byte[])data.Clone(), sidecar);
    }

    /// <summary>Signs the files of a folder</summary>
    public static IReadOnlyList<string> SignFolder(
        string folder,
        string domain,
        string selector,
        PrivateKey key,
        bool embed = true,
        long? time = null,
        bool deterministic = false,
        Action<string>? warn = null
    ) {
        CheckSigning(key, deterministic);
        // The folder is not null-checked here; all walking, per-file choices and warnings are left
        // to Folder.Sign.
        return Folder.Sign(folder, key, domain, selector, embed, When(time), deterministic, warn);
    }

    /// <summary>Returns the canonical binding name of recognized supported ALTEVIO content, or null</summary>
    public static string? DetectFormat(byte[] data, string? filename = null) {
        ArgumentNullException.ThrowIfNull(data);
        // Returns null both when no binding recognizes the data and when Detect returns null for
        // any other reason.
        return Embed.Detect(data, filename)?.Name;
    }

    /// <summary>Extracts content and embedded sidecar without authentication, or null if unrecognized</summary>
    public static Extracted? ExtractEmbedded(byte[] data, string? filename = null) {
        ArgumentNullException.ThrowIfNull(data);
        // No signature or digest is checked. The record fields are copied into the public
        // Extracted type as returned, and Payload may be null for a recognized container that
        // carries no signature.
        var r = Embed.Extract(data, filename);
        return r == null ? null : new Extracted(r.Binding, r.Content, r.Payload);
    }

    /// <summary>Returns the content without its embedded signature, or throws if none is found</summary>
    public static byte[] StripEmbedded(byte[] data, string? filename = null) {
        ArgumentNullException.ThrowIfNull(data);
        // The null-conditional covers both an unrecognized file (r is null) and a recognized file
        // without a signature (Payload is null); both cases throw.
        var r = Embed.Extract(data, filename);
        if (r?.Payload == null)
            throw new AltevioFormatException("No embedded ALTEVIO signature found");
        // Returns the extracted content without checking that it matches any record's digest.
        return r.Content;
    }

    /// <summary>Parses exactly one record line</summary>
    public static Record ParseRecord(string line) => Core.Parse(line);

    /// <summary>Parses exactly one 7-bit ASCII record line</summary>
    public static Record ParseRecord(byte[] line) {
        ArgumentNullException.ThrowIfNull(line);
        // Bytes above 127 are rejected rather than decoded, because Encoding.ASCII would map them
        // to '?' and the parser would then see text that differs from the input.
        if (line.Any(b => b > 127))
            throw new AltevioFormatException("Record is not ASCII");
        return ParseRecord(Encoding.ASCII.GetString(line));
    }

    /// <summary>Splits a sidecar into its record lines</summary>
    public static IReadOnlyList<string> ParseSidecar(byte[] data) =>
        Core.SplitSidecar(data).Select(l => Encoding.ASCII.GetString(l)).ToList();

    /// <summary>
    /// Decides what gets verified: the binding context string, the exact bytes whose digest is
    /// compared, and the sidecar payload, which is null when there is nothing to verify.
    /// </summary>
    private static (string Binding, byte[] Content, byte[]? Payload) SignedTarget(
        byte[] data, byte[]? sidecar, string? filename
    ) {
        // Both VerifyOffline and Verify go through this check, so a null data array fails the same
        // way in either path.
        ArgumentNullException.ThrowIfNull(data);
        // An explicit sidecar wins over an embedded one
        if (sidecar != null)
            return ("detached", data, sidecar);
        // Only reached when no sidecar was given. A non-null sidecar means the data is treated as
        // plain detached content even if it is a signed container.
        var r = Embed.Extract(data, filename);
        // Unrecognized data with no sidecar counts as unsigned detached content.
        if (r == null)
            return ("detached", data, null);
        // A recognized container that carries no signature keeps its binding name and its full
        // bytes, but has no payload, so no records are checked.
        if (r.Payload == null)
            return (r.Binding, data, null);
        // Signed container: digests are computed over the extracted content, not over the
        // container bytes that include the signature.
        return (r.Binding, r.Content, r.Payload);
    }

    /// <summary>Authenticates each record offline against the key it encloses</summary>
    public static IReadOnlyList<OfflineResult> VerifyOffline(
        byte[] data,
        byte[]? sidecar = null,
        string? filename = null
    ) {
        // Exceptions from extraction are not caught here, unlike in Verify, so a malformed
        // container throws to the caller.
        var (binding, content, payload) = SignedTarget(data, sidecar, filename);
        var results = new List<OfflineResult>();
        // An empty list, not an exception, signals that there was nothing to verify.
        if (payload == null)
            return results;
        var lines = Core.SplitSidecar(payload);
        // The digest is computed once and compared against every record, since all lines of one
        // sidecar must cover the same content.
        var digest = SHA512.HashData(content);
        foreach (var bytes in lines) {
            Record rec;
            try {
                // Uses ParseAny, and only format and unsupported exceptions are caught per line,
                // so one bad line adds a failed entry and the remaining lines are still checked.
                rec = Core.ParseAny(Encoding.ASCII.GetString(bytes));
            } catch (Exception e) when (e is AltevioFormatException or AltevioUnsupportedException) {
                // With no parsed record there is no domain, selector, time or algorithm to report,
                // so those fields are null and the exception message explains the failure.
                results.Add(new OfflineResult(null, null, null, null, false, e.Message));
                continue;
            }
            bool ok;
            string message;
            // The checks run in a fixed order: known algorithm, then content digest, then
            // signature. Each entry reports only the first failure, and the signature is never
            // checked for an algorithm the library lacks.
            if (Alg.ByName(rec.Algorithm) == null) {
                ok = false;
                // The message comes from the exception that Core.UnsupportedAlgorithm builds, but
                // the exception is not thrown, so the loop continues.
                message = Core.UnsupportedAlgorithm(rec.Algorithm).Message;
            } else if (!B.Eq(rec.Digest, digest)) {
                ok = false;
                message = "Content digest mismatch";
            } else if (!Core.SignatureValid(rec, binding)) {
                ok = false;
                message = "Signature does not match the enclosed key";
            } else {
                ok = true;
                message = $"Signature verifies with the enclosed {rec.Algorithm} key";
            }
            // Parsed records keep their identity fields even when they fail, so a caller can tell
            // which record failed.
            results.Add(new OfflineResult(rec.Domain, rec.Selector, rec.Time, rec.Algorithm, ok, message));
        }
        return results;
    }

    /// <summary>
    /// Null or empty maps to the default resolver name. Any other name must already be a key in
    /// Doh.Resolvers, or the call fails before any network work.
    /// </summary>
    private static string CheckResolver(string? name) {
        if (string.IsNullOrEmpty(name))
            return DefaultResolver;
        if (!Doh.Resolvers.ContainsKey(name))
            throw new AltevioException(
                $"Unknown resolver '{name}'; expected one of {string.Join(", ", Doh.ResolverNames)}");
        return name;
    }

    /// <summary>
    /// Turns an optional list of allowed algorithms into an ordinal set. Null, or a list with no
    /// entries, yields null, which means no algorithm policy.
    /// </summary>
    private static IReadOnlySet<string>? CheckPolicy(IEnumerable<string>? names) {
        if (names == null)
            return null;
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var n in names) {
            // Each name must be one Alg recognizes, so a typo throws instead of quietly excluding
            // every record.
            if (Alg.ByName(n) == null)
                throw new AltevioException($"Unknown algorithm '{n}'; expected one of {string.Join(", ", Alg.Names)}");
            // Duplicate names collapse in the set. For example, ["mldsa87", "mldsa87"] becomes a
            // single entry.
            set.Add(n);
        }
        // An empty result is returned as null, so an empty list acts like no list rather than a
        // policy that allows nothing.
        return set.Count == 0 ? null : set;
    }

    /// <summary>Authenticates every record against DNS, HTTPS, optional policy and RFC 3161 timestamp checks</summary>
    public static Report Verify(
        byte[] data,
        byte[]? sidecar = null,
        string? filename = null,
        string resolver = DefaultResolver,
        TsaRoots? tsaRoots = null,
        IEnumerable<string>? algorithms = null,
        Func<string, Answer>? lookupTxt = null,
        Func<string, string, byte[]?>? fetchHttpsKey = null
    ) {
        ArgumentNullException.ThrowIfNull(data);
        // The resolver is checked even when a custom lookupTxt is supplied, so an unknown name
        // still throws though that resolver would not be used.
        resolver = CheckResolver(resolver);
        // Each hook defaults independently: DNS lookup via DoH with the chosen resolver, HTTPS key
        // fetch via Doh.FetchHttpsKey, no timestamp validator when roots are null, and the checked
        // algorithm policy.
        var verifier = new Core.Verifier {
            Resolve = lookupTxt ?? (name => Doh.Lookup(name, resolver)),
            Confirm = fetchHttpsKey ?? Doh.FetchHttpsKey,
            Validate = tsaRoots == null ? null : Timestamps.Validator(tsaRoots),
            Allowed = CheckPolicy(algorithms)
        };
        string binding;
        byte[] content;
        byte[]? payload;
        // Only failures in choosing the target are turned into a report here. Errors thrown later
        // inside verifier.Run are not caught by this method.
        try {
            (binding, content, payload) = SignedTarget(data, sidecar, filename);
        } catch (AltevioFormatException e) {
            // The unsupported profile exception is a kind of format exception, tested first: it
            // maps to "Unable to verify", and every other format error maps to "Invalid".
            var status = e is AltevioUnsupportedProfileException ? UnableToVerify : Invalid;
            // The error report still names a binding, detected separately, and holds a single
            // result with both trailing counts set to zero.
            return new Report(DetectedBinding(data, filename),
                [new Result(status, e.Message)], 0, 0);
        }
        // The digest is taken over the content that SignedTarget chose, and a null payload is
        // passed to Run unchanged.
        return verifier.Run(SHA512.HashData(content), payload, binding);
    }

    /// <summary>
    /// Used only to label error reports: the detected binding name, or "detached" when nothing is
    /// recognized.
    /// </summary>
    private static string DetectedBinding(byte[] data, string? filename) {
        try {
            // Detection can throw as well. Any AltevioException falls back to "detached", so building
            // this error report never throws.
            return Embed.Detect(data, filename)?.Name ?? "detached";
        } catch (AltevioException) {
            return "detached";
        }
    }

    /// <summary>Resolves and parses the raw ALTEVIO TXT record for a selector</summary>
    public static Answer LookupKey(string domain, string selector, string resolver = DefaultResolver) =>
        Doh.Lookup(Core.Owner(domain, selector), CheckResolver(resolver));

    /// <summary>Fetches the HTTPS key file for a selector</summary>
    public static byte[]? FetchHttpsKey(string domain, string selector) => Doh.FetchHttpsKey(domain, selector);

    /// <summary>Whether an HTTPS redirect is allowed for a selector's key URL</summary>
    public static bool RedirectAllowed(string domain, string selector, int status, string? location) =>
        Doh.RedirectAllowed(domain, selector, status, location);

    /// <summary>A report is verified only when it has records and every record is verified</summary>
    public static bool IsVerified(Report? report) =>
        report != null && report.Records.Count > 0 &&
        report.Records.All(r => r.Status is VerifiedDnssec or VerifiedDnsHttps);

    /// <summary>Selects a sidecar record by 1-based index or 'last'</summary>
    internal static int SelectRecord(string? spec, int count) {
        // A null or empty selector means the first record. For example, with 5 lines "" yields
        // index 0.
        if (string.IsNullOrEmpty(spec))
            spec = "1";
        // "last" matches only exactly, in lower case and without spaces. For example, with 5 lines
        // it returns index 4.
        if (spec == LastRecord)
            return count - 1;
        // Accepts surrounding whitespace, an optional sign, and digits with single underscores
        // between groups. For example, " 1_0 " is read as 10, while "1__0", "_1" and "1.0" fail.
        var m = Regex.Match(spec, @"\A\s*([+-]?)([0-9]+(?:_[0-9]+)*)\s*\z");
        // BigInteger parsing means very long numbers still parse and then fail the range check,
        // instead of overflowing into a wrong index.
        if (!m.Success || !BigInteger.TryParse(
                m.Groups[1].Value + m.Groups[2].Value.Replace("_", "", StringComparison.Ordinal),
                NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number)
        )
            throw new AltevioException("--record must be a positive integer or 'last'");
        // Zero, negative and too-large values all fail here. For example, with 3 lines, "3" gives
        // index 2 while "4", "0" and "-1" throw.
        if (number < 1 || number > count)
            throw new AltevioException("--record must identify a line in the supplied signature (starting at 1)");
        // The cast cannot overflow because number has already been checked to be at most count,
        // which is an int.
        return (int)number - 1;
    }

    /// <summary>
    /// Carries what a timestamp operation needs: all sidecar lines, the chosen index, its parsed
    /// record, and, for containers, the extracted content and the binding used to re-insert the
    /// signature.
    /// </summary>
    private sealed record TimestampTargetInfo(
        List<byte[]> Lines, int Index, Record Record, ExtractedRaw? Embedded, Binding? Binding
    );

    /// <summary>
    /// Picks one record from a sidecar or container and confirms it can take another timestamp: its
    /// digest matches the embedded content, its signature is valid for the binding context, and it
    /// still has room for a token.
    /// </summary>
    private static TimestampTargetInfo TimestampTarget(byte[] target, string record, string? filename) {
        ArgumentNullException.ThrowIfNull(target);
        ExtractedRaw? embedded = null;
        Binding? binding = null;
        // Stays "detached" for sidecar input, and is replaced by the binding name when the record
        // comes from a container, because signatures are checked against that context.
        var context = "detached";
        List<byte[]> lines;
        // Detection runs even for ".altevio" names, so an exception thrown by detection still
        // stops the call.
        var detected = Embed.Detect(target, filename);
        // A filename ending in ".altevio", in any letter case, is always read as a sidecar, even when
        // its bytes look like a supported container. Any other recognized container must carry an
        // embedded signature, or this throws.
        if (!(filename ?? "").ToLowerInvariant().EndsWith(".altevio", StringComparison.Ordinal) &&
            detected != null
        ) {
            // Extracted again here rather than reused from Detect, because the payload and the
            // content without the signature are both needed.
            var extracted = Embed.Extract(target, filename);
            if (extracted?.Payload == null)
                throw new AltevioFormatException("No embedded ALTEVIO signature found");
            // The container's payload is split exactly like a sidecar file, so record indexes mean
            // the same thing in both cases.
            lines = Core.SplitSidecar(extracted.Payload);
            context = extracted.Binding;
            embedded = extracted;
            binding = detected;
        } else {
            // Unrecognized input, or any file named ".altevio", is split as sidecar bytes.
            lines = Core.SplitSidecar(target);
        }
        // The index is selected before parsing, so a bad selector fails without any line being
        // parsed.
        var index = SelectRecord(record, lines.Count);
        // Parses strictly with Core.Parse, unlike VerifyOffline, so a malformed selected line
        // throws instead of being reported.
        var parsed = Core.Parse(Encoding.ASCII.GetString(lines[index]));
        // The digest is checked only for embedded signatures. A plain sidecar has no content here,
        // so its record's digest cannot be compared.
        if (embedded != null && !B.Eq(parsed.Digest, SHA512.HashData(embedded.Content)))
            throw new AltevioException("Selected record digest does not match embedded file content");
        // An invalid signature is refused, so a timestamp is never attached to a record that would
        // fail verification.
        if (!Core.SignatureValid(parsed, context))
            throw new AltevioException("Selected record has an invalid signature");
        // At this count the record is full, so appending one more token is refused before any
        // request or network call.
        if (parsed.TimestampTokens.Count >= Core.MaxTokens)
            throw new AltevioException("Selected record already has four timestamps");
        return new TimestampTargetInfo(lines, index, parsed, embedded, binding);
    }

    /// <summary>
    /// Chooses the bytes a timestamp covers. A first timestamp covers the record's signature bytes;
    /// a renewal covers the decoded bytes of the record's latest token, so each renewal extends the
    /// previous one.
    /// </summary>
    private static byte[] Covered(Record rec, bool renew) {
        // Not renewing returns the signature as is, even when the record already has tokens.
        if (!renew)
            return rec.Signature;
        // There must be a token to renew, so renewing a record with no timestamps throws instead
        // of falling back to the signature.
        if (rec.TimestampTokens.Count == 0)
            throw new AltevioException("Selected record has no timestamp to renew");
        try {
            // Index ^1 takes the last appended token, which is the most recent one given that
            // TimestampAttach always appends.
            return Core.Decode64(rec.TimestampTokens[^1]);
        } catch (AltevioFormatException e) {
            // The decode failure is wrapped with a message naming the record's last timestamp, and
            // the original exception is kept as the inner exception.
            throw new AltevioException("Selected record's last timestamp is not canonical Base64", e);
        }
    }

    /// <summary>Builds the DER RFC 3161 request for one record's signature, or its last timestamp when renewing</summary>
    public static byte[] TimestampRequest(byte[] target, string? record = "1", string? filename = null,
        bool renew = false) =>
        Timestamps.Request(Covered(TimestampTarget(target, record!, filename).Record, renew));

    /// <summary>Builds the DER RFC 3161 request for one record's signature, or its last timestamp when renewing</summary>
    public static byte[] TimestampRequest(byte[] target, int record, string? filename = null, bool renew = false) =>
        TimestampRequest(target, record.ToString(CultureInfo.InvariantCulture), filename, renew);

    /// <summary>Submits a request over HTTP(S), requiring a bounded application/timestamp-reply</summary>
    public static byte[] FetchTimestamp(string url, byte[] request, double timeoutSeconds = 30) {
        // Both arguments are checked before any handler or client is built.
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(request);
        // Only http and https URLs, with the scheme in lower case, are accepted; any other scheme
        // fails before a connection is made.
        if (!url.StartsWith("https://", StringComparison.Ordinal) &&
            !url.StartsWith("http://", StringComparison.Ordinal))
            throw new AltevioException("Expected an HTTP(S) TSA URL");
        // Automatic redirects are off, so a 3xx reply reaches the status check below and fails
        // instead of being followed. The reply body is decompressed for every supported encoding.
        using var handler = new SocketsHttpHandler {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.All
        };
        // Each call uses its own client and handler, both disposed on return, and the timeout
        // applies to the whole request.
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        using var post = new HttpRequestMessage(HttpMethod.Post, url);
        using var content = new ByteArrayContent(request);
        // The request is labelled as an RFC 3161 timestamp query, and the Accept header asks for a
        // timestamp reply.
        content.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue("application/timestamp-query");
        post.Content = content;
        post.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(
            "application/timestamp-reply"));
        try {
            // Reading only the headers first lets the body be streamed below under a size cap
            // instead of being buffered whole by HttpClient.
            using var reply = client.Send(post, HttpCompletionOption.ResponseHeadersRead);
            // Any status other than 200, including redirects and 204, is reported as an evidence
            // failure carrying the numeric code.
            if (reply.StatusCode != HttpStatusCode.OK)
                throw new AltevioEvidenceException($"TSA returned HTTP {(int)reply.StatusCode}");
            var body = reply.Content.ReadAsStream();
            try {
                // Stream with a hard cap: never buffer more than the evidence bound.
                using var ms = new MemoryStream();
                var buffer = new byte[8192];
                int n;
                // Reads in 8192-byte chunks and checks the size after each write. A body of
                // exactly 131072 bytes, 16 full chunks, is accepted; any further byte throws, so
                // at most one chunk beyond the cap is ever held.
                while ((n = body.Read(buffer, 0, buffer.Length)) > 0) {
                    ms.Write(buffer, 0, n);
                    if (ms.Length > 131072)
                        throw new AltevioEvidenceException("TSA response exceeds 131072 bytes");
                }
                // Returns the raw reply bytes; parsing and validation happen later in
                // TimestampAttach.
                return ms.ToArray();
            } finally {
                // The body stream is disposed explicitly in finally, because it was not declared
                // with using.
                body.Dispose();
            }
        } catch (Exception e) when (e is HttpRequestException or OperationCanceledException
                                        or IOException) {
            // Network errors, timeouts, which surface as cancellation, and I/O errors become
            // evidence exceptions with the cause attached. Evidence exceptions raised in the try
            // propagate unchanged.
            throw new AltevioEvidenceException($"TSA request failed: {e.Message}", e);
        }
    }

    /// <summary>Appends or renews one validated RFC 3161 token in a sidecar record or embedded signature</summary>
    public static byte[] TimestampAttach(
        byte[] target,
        byte[] request,
        byte[] response,
        TsaRoots tsaRoots,
        string? record = "1",
        string? filename = null,
        bool? renew = null
    ) {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(tsaRoots);
        // The record is selected with the same checks as TimestampRequest, so request and attach
        // see the same target for the same selector and filename.
        var info = TimestampTarget(target, record!, filename);
        // When renew is not given, it is inferred from the request: renewal is chosen only if the
        // request's imprint is not the SHA-512 of the signature but equals the SHA-512 of the
        // decoded last token.
        if (renew == null) {
            var imprint = Timestamps.RequestImprint(request);
            // The && operators stop early, so Covered(..., true) runs only when the record has at
            // least one token and cannot hit the "no timestamp to renew" error. A request for the
            // signature itself always means renew is false.
            renew = !B.Eq(imprint, SHA512.HashData(info.Record.Signature)) &&
                    info.Record.TimestampTokens.Count > 0 &&
                    B.Eq(imprint, SHA512.HashData(Covered(info.Record, true)));
        }
        // An explicit renew value is used as given, so a request that does not match the chosen
        // bytes fails in ResponseToken or validation instead of being reinterpreted.
        var covered = Covered(info.Record, renew.Value);
        // Extracts the token from the TSA reply using the request and the bytes being covered, so
        // a reply for a different request is turned away here.
        var token = Timestamps.ResponseToken(response, request, covered);
        // The returned proof is discarded; the call matters only because it throws when the token
        // does not chain to the supplied roots or does not cover these bytes.
        Timestamps.Validator(tsaRoots).Invoke(token, covered);
        // Works on a copy of the line list, so the lines held in info are not modified.
        var lines = new List<byte[]>(info.Lines);
        // The token is appended as a new "; tst=" field to the selected line's raw bytes, leaving
        // the rest of the line byte-for-byte unchanged so the existing signature still covers it.
        lines[info.Index] = B.Cat(lines[info.Index], B.A("; tst=" + Core.B64(token)));
        // The length is checked after appending because a token can push a line that was near the
        // limit past Core.MaxLine.
        if (lines[info.Index].Length > Core.MaxLine)
            throw new AltevioFormatException("Timestamp would exceed the 131072-octet record line limit");
        // The parse result is discarded. The call confirms the extended line is still a valid
        // record, for example that the token count is allowed.
        Core.Parse(Encoding.ASCII.GetString(lines[info.Index]));
        var updatedSidecar = Core.JoinLines(lines);
        // The sidecar is split again to confirm the whole joined sidecar still passes, before
        // anything is returned or embedded.
        Core.SplitSidecar(updatedSidecar);
        // For sidecar input, the updated sidecar bytes are the result.
        if (info.Embedded == null)
            return updatedSidecar;
        // The updated sidecar is inserted into the original content without a signature, using the
        // same binding that was detected, to replace the old embedded signature.
        var updated = info.Binding!.Insert(info.Embedded.Content, updatedSidecar);
        // Extracts the new container again and requires the same content and exactly the new
        // sidecar back, so a binding that changes content or loses the token throws instead of
        // returning a damaged file.
        var round = Embed.Extract(updated, filename);
        if (round == null || !B.Eq(round.Content, info.Embedded.Content) ||
            !B.Eq(round.Payload, updatedSidecar))
            throw new AltevioEmbedException("Timestamped embedded signature did not round-trip");
        return updated;
    }

    /// <summary>Appends or renews one validated RFC 3161 token in a sidecar record or embedded signature</summary>
    public static byte[] TimestampAttach(
        byte[] target,
        byte[] request,
        byte[] response,
        TsaRoots tsaRoots,
        int record,
        string? filename = null,
        bool? renew = null
    ) =>
        TimestampAttach(target, request, response, tsaRoots,
            record.ToString(CultureInfo.InvariantCulture), filename, renew);

    /// <summary>Validates an RFC 3161 token against the exact target bytes using supplied roots</summary>
    public static TimestampProof VerifyTimestamp(byte[] token, byte[] target, TsaRoots tsaRoots) {
        ArgumentNullException.ThrowIfNull(tsaRoots);
        // Validates against the exact bytes given. A caller checks a first timestamp against the
        // record's signature bytes and a renewal against the previous token's decoded bytes.
        return Timestamps.Validator(tsaRoots).Invoke(token, target);
    }

    /// <summary>Loads explicit RFC 3161 TSA roots from a PEM certificate bundle</summary>
    public static TsaRoots LoadTsaRoots(string pem) {
        ArgumentNullException.ThrowIfNull(pem);
        // The string overload goes through Timestamps.LoadRoots, while the byte overload calls
        // TsaRoots.FromPem directly.
        return Timestamps.LoadRoots(pem);
    }

    /// <summary>Loads explicit RFC 3161 TSA roots from a PEM certificate bundle</summary>
    public static TsaRoots LoadTsaRoots(byte[] pem) {
        ArgumentNullException.ThrowIfNull(pem);
        return TsaRoots.FromPem(pem);
    }

    /// <summary>All supported algorithm identifiers</summary>
    public static readonly IReadOnlyList<string> Algorithms = Array.AsReadOnly(Alg.Names.ToArray());

    /// <summary>Canonical formats recognized by this .NET implementation</summary>
    public static readonly IReadOnlyList<string> SupportedFormats =
        Array.AsReadOnly(Embed.Bindings.Select(b => b.Name).ToArray());

    /// <summary>Public name to DNS over HTTPS endpoint</summary>
    public static readonly IReadOnlyDictionary<string, string> Resolvers =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(Doh.Resolvers));

    /// <summary>Default RFC 3161 TSA URLs</summary>
    public static readonly IReadOnlyList<string> DefaultTsaUrls = Array.AsReadOnly(new[] {
        "http://timestamp.digicert.com",
        "https://timestamp.sectigo.com" });

    /// <summary>All reportable verification outcomes</summary>
    public static readonly IReadOnlyList<string> Statuses = Array.AsReadOnly(new[]
        { VerifiedDnssec, VerifiedDnsHttps, Invalid, Revoked, UnableToVerify, Unsigned });
}
